using System.Collections.Generic;

namespace AccessibleGameControls.Services;

/// <summary>
/// One virtual button of the overlay.
/// </summary>
public class ButtonConfig
{
    public string Key { get; set; } = "A";
    public double Left { get; set; }
    public double Top { get; set; }
    public double Size { get; set; } = 80;
    public double Opacity { get; set; } = 0.6;
    public bool Visible { get; set; } = true;
    public bool Locked { get; set; }
    public string Shape { get; set; } = "Rounded";
    public string? ImageFile { get; set; }

    public string LeftClickMapping { get; set; } = "";
    public string RightClickMapping { get; set; } = "";
    public string BothClickMapping { get; set; } = "";
    public List<MacroStep>? LeftMacro { get; set; }
    public List<MacroStep>? RightMacro { get; set; }
    public bool MacroRepeatWhileHeld { get; set; }

    public bool Maintain { get; set; }
    public bool TurboEnabled { get; set; }
    public int TurboHz { get; set; } = 12;
    public bool DwellMode { get; set; }
    public double DwellDelay { get; set; } = 1.0;
}

/// <summary>
/// One step of a button macro: a key, chord or pad token held for HoldMs, then a pause.
/// </summary>
public class MacroStep
{
    public string? Action { get; set; }
    public int HoldMs { get; set; } = 100;
    public int PauseAfterMs { get; set; }
}
