namespace AccessibleGameControls.Services;

/// <summary>
/// One joystick of the overlay (left, right or the single joystick's position).
/// </summary>
public class JoystickConfig
{
    public double Left { get; set; } = 300;
    public double Top { get; set; } = 250;
    public double Size { get; set; } = 220;
    public double Opacity { get; set; } = 0.8;
    public bool Visible { get; set; } = true;
    public bool Locked { get; set; }
    public string PuckShape { get; set; } = "Circle";
    public string? PuckImageFile { get; set; }
    public string? ImageFile { get; set; }
    public JoystickMapping Mapping { get; set; } = new();
}

/// <summary>
/// The keys a joystick sends for its four directions, with its dead zone and sensitivity.
/// </summary>
public class JoystickMapping
{
    public string Up { get; set; } = "Up";
    public string Down { get; set; } = "Down";
    public string Left { get; set; } = "Left";
    public string Right { get; set; } = "Right";
    public double Deadzone { get; set; } = 0.3;
    public double Sensitivity { get; set; } = 1.0;
    public bool AllowDiagonals { get; set; } = true;
}
