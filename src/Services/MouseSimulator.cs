/*
 * Turns an action name into one or two clicks of the left, right or middle button at the current
 * cursor position. Each click is a down event and an up event passed to one SendInput call, so
 * Windows inserts them back to back without other input between them.
 */
using System;
using System.Runtime.InteropServices;
using AccessibleGameControls.Native;

namespace AccessibleGameControls.Services;

/// <summary>
/// Clicks at the cursor through SendInput (a webcam zone's mouse action).
/// </summary>
public static class MouseSimulator
{
    /// <summary>"left" (also for null or an unknown value), "right", "middle" or "double".</summary>
    public static void Do(string? action)
    {
        // Null becomes "left" and the value is trimmed and lowercased, so " Right " selects the
        // right button while "" or "x" falls to the left click.
        switch ((action ?? "left").Trim().ToLowerInvariant())
        {
            case "right": Click(NativeMethods.MOUSEEVENTF_RIGHTDOWN, NativeMethods.MOUSEEVENTF_RIGHTUP); break;
            case "middle": Click(NativeMethods.MOUSEEVENTF_MIDDLEDOWN, NativeMethods.MOUSEEVENTF_MIDDLEUP); break;
            // Two left clicks sent by two separate SendInput calls one after the other.
            case "double":
                Click(NativeMethods.MOUSEEVENTF_LEFTDOWN, NativeMethods.MOUSEEVENTF_LEFTUP);
                Click(NativeMethods.MOUSEEVENTF_LEFTDOWN, NativeMethods.MOUSEEVENTF_LEFTUP);
                break;
            default: Click(NativeMethods.MOUSEEVENTF_LEFTDOWN, NativeMethods.MOUSEEVENTF_LEFTUP); break;
        }
    }

    /// <summary>
    /// dx and dy stay 0 and no move flag is set, so the cursor is not moved.
    /// </summary>
    private static void Click(uint down, uint up)
    {
        try
        {
            var inputs = new[]
            {
                new NativeMethods.INPUT { type = NativeMethods.INPUT_MOUSE, U = new NativeMethods.InputUnion { mi = new NativeMethods.MOUSEINPUT { dwFlags = down } } },
                new NativeMethods.INPUT { type = NativeMethods.INPUT_MOUSE, U = new NativeMethods.InputUnion { mi = new NativeMethods.MOUSEINPUT { dwFlags = up } } },
            };
            // The count of events inserted is not checked.
            NativeMethods.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeMethods.INPUT>());
        }
        catch (Exception ex) { Logger.Error(ex, "MouseSimulator.Click"); }
    }
}
