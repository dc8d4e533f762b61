// STAND-IN for the ViGEm client library and the virtual-pad driver, which cannot be had here:
// the Xbox 360 pad's buttons (the D-pad is its Up, Down, Left and Right buttons), axes and sliders.
namespace Nefarius.ViGEm.Client.Targets.Xbox360;

public enum Xbox360Button
{
    A, B, X, Y,
    LeftShoulder, RightShoulder,
    Start, Back,
    LeftThumb, RightThumb,
    Up, Down, Left, Right,
}

public enum Xbox360Axis
{
    LeftThumbX, LeftThumbY, RightThumbX, RightThumbY,
}

public enum Xbox360Slider
{
    LeftTrigger, RightTrigger,
}
