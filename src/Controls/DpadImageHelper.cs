namespace AccessibleGameControls.Controls;

/// <summary>
/// The image DPadControl.xaml shows at the centre of the pad (bound through x:Static). Nothing
/// sets a D-pad image, so it stays empty.
/// </summary>
public static class DpadImageHelper
{
    public static string ImagePath { get; set; } = string.Empty;
}
