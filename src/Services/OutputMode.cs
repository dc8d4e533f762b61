namespace AccessibleGameControls.Services;

/// <summary>Which output surface the game controls drive.</summary>
public enum OutputMode
{
    /// <summary>
    /// Keyboard is value 0, so a default OutputMode is Keyboard.
    /// </summary>
    Keyboard,
    Mouse,
    XInput,
}

/// <summary>Which joystick is affected.</summary>
public enum JoystickTarget
{
    Left,
    Right,
    Both,
}

/// <summary>Virtual gamepad connection state.</summary>
public enum GamepadConnectionState
{
    /// <summary>
    /// Disconnected is value 0, the default state.
    /// </summary>
    Disconnected,
    Connected,
    NotAvailable,
    Error,
}
