// STAND-IN for the ViGEm client library and the virtual-pad driver, which cannot be had here.
// It holds only what GamepadService looks up by reflection. No game sees its pad.
namespace Nefarius.ViGEm.Client;

/// <summary>The connection to the bus that virtual pads are plugged into.</summary>
public sealed class ViGEmClient
{
}
