namespace AccessibleGameControls.Services;

/// <summary>
/// A zone of the webcam picture (fractions 0..1) whose motion triggers a mouse action or a key.
/// </summary>
public class WebcamZoneConfig
{
    public string Name { get; set; } = "Zone 1";
    public double X { get; set; } = 0.4;
    public double Y { get; set; } = 0.4;
    public double W { get; set; } = 0.2;
    public double H { get; set; } = 0.2;
    /// <summary>1..100, higher triggers on less motion.</summary>
    public int Sensitivity { get; set; } = 50;
    public int CooldownMs { get; set; } = 800;
    /// <summary>"mouse" or "key".</summary>
    public string ActionType { get; set; } = "mouse";
    /// <summary>"left", "right", "middle" or "double".</summary>
    public string MouseAction { get; set; } = "left";
    public string Key { get; set; } = "Space";
}
