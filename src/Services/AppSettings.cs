/*
 * Holds every saved setting as one mutable object whose property initialisers are the values a new
 * install starts with. Several modes are plain strings rather than enums, so a value outside the
 * listed ones is stored as is and each reader must fall back on its own.
 */
using System.Collections.Generic;

namespace AccessibleGameControls.Services;

/// <summary>
/// Everything the program saves in settings.json and in each profile.
/// </summary>
public class AppSettings
{
    /// <summary>
    /// "fr" is also the language ResourceHelper falls back on for a null or unknown code.
    /// </summary>
    public string Language { get; set; } = "fr";
    public string Theme { get; set; } = "Light";
    public string DefaultTheme { get; set; } = "Light";
    public bool HasSeenWelcome { get; set; }

    /// <summary>
    /// ButtonCount and the Buttons list are separate properties; nothing here keeps their counts
    /// equal.
    /// </summary>
    public int ButtonCount { get; set; } = 2;
    public List<ButtonConfig> Buttons { get; set; } = new();
    public bool ShowButtonNumbers { get; set; }

    public JoystickConfig LeftJoystick { get; set; } = new();
    public JoystickConfig RightJoystick { get; set; } = new();
    public JoystickConfig SingleJoystick { get; set; } = new();
    /// <summary>"Left", "Right" or "Both".</summary>
    public string JoystickTarget { get; set; } = "Both";
    /// <summary>"Arrows", "ZQSD", "WASD" or "Custom".</summary>
    public string JoystickProfile { get; set; } = "Arrows";
    public bool ShowGlyphLeft { get; set; } = true;
    public bool ShowGlyphRight { get; set; } = true;

    public bool SingleJoystickMode { get; set; }
    /// <summary>
    /// Key names as KeyboardSimulator.VkFromName reads them; a null or blank one gives code 0,
    /// which KeyDown ignores, so that direction sends nothing.
    /// </summary>
    public string? SingleJoystickLeftUp { get; set; } = "Up";
    public string? SingleJoystickLeftDown { get; set; } = "Down";
    public string? SingleJoystickLeftLeft { get; set; } = "Left";
    public string? SingleJoystickLeftRight { get; set; } = "Right";
    public string? SingleJoystickRightUp { get; set; } = "W";
    public string? SingleJoystickRightDown { get; set; } = "S";
    public string? SingleJoystickRightLeft { get; set; } = "A";
    public string? SingleJoystickRightRight { get; set; } = "D";

    public bool ZoneMode { get; set; }
    public int ZoneCount { get; set; } = 4;
    public bool DwellMode { get; set; }
    /// <summary>
    /// The dwell delay of the whole overlay; each ButtonConfig carries its own DwellMode and
    /// DwellDelay as well.
    /// </summary>
    public double DwellDelay { get; set; } = 1.0;
    public bool LockMode { get; set; }
    public bool PuckDwellMode { get; set; }
    public double PuckDwellDelay { get; set; } = 1.0;
    public bool PuckClickGrabMode { get; set; }

    public DPadConfig DPad { get; set; } = new();

    /// <summary>"Compat", "Scancode" or "Legacy".</summary>
    public string InjectionMode { get; set; } = "Compat";
    /// <summary>
    /// Both the output and its fallback start as Keyboard.
    /// </summary>
    public OutputMode OutputMode { get; set; } = OutputMode.Keyboard;
    public OutputMode FallbackOutputMode { get; set; } = OutputMode.Keyboard;
    public bool AutoFollowXInput { get; set; }
    public bool BlockClicksOverOverlay { get; set; }
    public bool AggressiveBlockClicks { get; set; }

    public double WindowLeft { get; set; } = 100;
    public double WindowTop { get; set; } = 100;
    public bool WindowMaximized { get; set; }

    public bool WebcamSwitchEnabled { get; set; }
    public int WebcamIndex { get; set; }
    /// <summary>
    /// Empty by default; each entry describes one webcam zone and its action.
    /// </summary>
    public List<WebcamZoneConfig> WebcamZones { get; set; } = new();
}
