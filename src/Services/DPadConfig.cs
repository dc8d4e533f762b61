/*
 * Holds the position, size, opacity and behaviour settings of the directional cross, which are
 * stored as the DPad part of the app settings JSON. SettingsStore replaces non-finite numbers in
 * them before a profile is written.
 */
namespace AccessibleGameControls.Services;

/// <summary>
/// Configuration for the DPad (directional cross).
/// </summary>
public class DPadConfig
{
    public double Left { get; set; } = 320;
    public double Top { get; set; } = 240;
    public double Size { get; set; } = 160;
    public double Opacity { get; set; } = 0.8;

    public bool Visible { get; set; } = true;

    /// <summary>
    /// Optional custom image for the DPad.
    /// </summary>
    public string? ImageFile { get; set; } = null;

    public bool Maintain { get; set; } = false;
    public bool TurboEnabled { get; set; } = false;
    /// <summary>
    /// SaveProfile clamps this value to the range 1..60 before writing.
    /// </summary>
    public int TurboHz { get; set; } = 12;
    public bool Locked { get; set; } = false;
    public bool DwellMode { get; set; } = false;
    public double DwellDelay { get; set; } = 1.0;
    public string DirectionMode { get; set; } = "4";
    public string Profile { get; set; } = "Flèches directionnelles";
}
