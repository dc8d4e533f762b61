using System;
using System.Collections.Generic;

namespace AccessibleGameControls.Services;

/// <summary>
/// Routes the overlay's pad output (sticks, D-pad, "Pad.*" buttons) to the virtual Xbox pad.
/// </summary>
public static class OutputRouter
{
    private static Func<OutputMode>? _effectiveOutput;
    private static Func<GamepadService>? _pad;

    /// <summary>"Pad.*" tokens and the ViGEm button (B) or trigger (T) they press.</summary>
    private static readonly Dictionary<string, (string name, bool trigger)> _padControls = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Pad.A"] = ("A", false), ["Pad.B"] = ("B", false), ["Pad.X"] = ("X", false), ["Pad.Y"] = ("Y", false),
        ["Pad.LB"] = ("LeftShoulder", false), ["Pad.RB"] = ("RightShoulder", false),
        ["Pad.LT"] = ("LeftTrigger", true), ["Pad.RT"] = ("RightTrigger", true),
        ["Pad.Start"] = ("Start", false), ["Pad.Back"] = ("Back", false),
        ["Pad.L3"] = ("LeftThumb", false), ["Pad.R3"] = ("RightThumb", false),
    };

    public static void Initialize(Func<OutputMode> effectiveOutput, Func<GamepadService> pad)
    {
        _effectiveOutput = effectiveOutput;
        _pad = pad;
    }

    private static GamepadService? ConnectedPad
    {
        get
        {
            var pad = _pad?.Invoke();
            return pad != null && pad.State == GamepadConnectionState.Connected ? pad : null;
        }
    }

    /// <summary>The effective output is XInput and the virtual pad is connected.</summary>
    public static bool IsXInputActive => _effectiveOutput?.Invoke() == OutputMode.XInput && ConnectedPad != null;

    /// <summary>x and y in -1..1, y positive downwards on screen.</summary>
    public static void SetStick(bool right, double x, double y)
    {
        var pad = ConnectedPad;
        if (pad == null) return;
        static short Scale(double v) => (short)Math.Round(Math.Clamp(v, -1.0, 1.0) * 32767);
        pad.SetAxis(right ? "RightThumbX" : "LeftThumbX", Scale(x));
        pad.SetAxis(right ? "RightThumbY" : "LeftThumbY", Scale(-y));
    }

    public static void ResetStick(bool right) => SetStick(right, 0, 0);

    /// <summary>"Up", "Down", "Left", "Right", "UpLeft", "UpRight", "DownLeft", "DownRight" or "None".</summary>
    public static void SetDPad(string direction) => ConnectedPad?.SetDPad(direction);

    public static bool IsPadMapping(string name)
        => name != null && name.Trim().StartsWith("Pad.", StringComparison.OrdinalIgnoreCase);

    /// <summary>Presses or releases a "Pad.*" control; false (and nothing sent) for any other name or with no connected pad.</summary>
    public static bool SetPadControl(string name, bool pressed)
    {
        if (name == null || !_padControls.TryGetValue(name.Trim(), out var control)) return false;
        var pad = ConnectedPad;
        if (pad == null) return false;
        if (control.trigger) pad.SetSlider(control.name, pressed ? (byte)255 : (byte)0);
        else pad.SetButton(control.name, pressed);
        return true;
    }

    /// <summary>Releases every pad button and trigger and centres both sticks and the D-pad.</summary>
    public static void NeutralizeAll()
    {
        if (ConnectedPad == null) return;
        foreach (var token in _padControls.Keys) SetPadControl(token, false);
        ResetStick(false);
        ResetStick(true);
        SetDPad("None");
    }
}
