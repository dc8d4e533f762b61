// STAND-IN for the ViGEm client library and the virtual-pad driver, which cannot be had here.
// The pad is plugged into no bus: Connect and Disconnect mark it, and each Set… call holds the new
// state in the pad's report (buttons down, axis and slider values). No game sees it.
using System.Collections.Generic;
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace Nefarius.ViGEm.Client.Targets;

public sealed class Xbox360Controller
{
    private readonly ViGEmClient _client;
    private readonly HashSet<Xbox360Button> _buttonsDown = new();
    private readonly Dictionary<Xbox360Axis, short> _axes = new();
    private readonly Dictionary<Xbox360Slider, byte> _sliders = new();

    private bool IsConnected { get; set; }

    /// <summary>Each state change is submitted at once when true.</summary>
    public bool AutoSubmitReport { get; set; }

    public Xbox360Controller(ViGEmClient client)
    {
        _client = client;
    }

    public void Connect() => IsConnected = true;

    public void Disconnect() => IsConnected = false;

    public void SetButtonState(Xbox360Button button, bool pressed)
    {
        if (pressed) _buttonsDown.Add(button);
        else _buttonsDown.Remove(button);
    }

    public void SetAxisValue(Xbox360Axis axis, short value) => _axes[axis] = value;

    public void SetSliderValue(Xbox360Slider slider, byte value) => _sliders[slider] = value;
}
