using System;
using System.Runtime.InteropServices;
using AccessibleGameControls.Native;

namespace AccessibleGameControls.Services;

/// <summary>
/// A low-level mouse hook, installed on the UI thread, that keeps clicks on the overlay's
/// controls from the game (which may read the mouse globally) and hands them to the overlay
/// window itself, so the pressed control still works. In aggressive mode the middle button and
/// the wheel over a control are kept from the game too.
/// </summary>
public static class MouseInterceptor
{
    private static IntPtr _hook = IntPtr.Zero;
    private static IntPtr _overlayHwnd = IntPtr.Zero;
    private static Func<int, int, bool>? _shouldBlockAt;
    private static NativeMethods.LowLevelMouseProc? _proc;
    private static bool _aggressive;
    // Buttons whose press was kept from the game: their release is kept too.
    private static bool _leftBlocked, _rightBlocked, _middleBlocked;

    public static void SetOverlayHwnd(IntPtr hwnd) => _overlayHwnd = hwnd;

    public static void SetAggressive(bool enabled) => _aggressive = enabled;

    public static void Install(Func<int, int, bool> shouldBlockAt)
    {
        _shouldBlockAt = shouldBlockAt;
        if (_hook != IntPtr.Zero) return;
        _proc = HookProc;
        _hook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_MOUSE_LL, _proc, NativeMethods.GetModuleHandle(null), 0);
        if (_hook == IntPtr.Zero)
            Logger.Warn("MouseInterceptor: SetWindowsHookEx failed, error " + Marshal.GetLastWin32Error());
    }

    public static void Uninstall()
    {
        if (_hook == IntPtr.Zero) return;
        NativeMethods.UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
        _leftBlocked = _rightBlocked = _middleBlocked = false;
    }

    private static IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam)
    {
        try
        {
            if (nCode >= 0 && ShouldKeep((int)wParam, lParam))
                return (IntPtr)1;
        }
        catch (Exception ex) { Logger.Error(ex, "MouseInterceptor.HookProc"); }
        return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private static bool ShouldKeep(int msg, IntPtr lParam)
    {
        var info = Marshal.PtrToStructure<NativeMethods.MSLLHOOKSTRUCT>(lParam);
        bool Over() => _shouldBlockAt?.Invoke(info.pt.X, info.pt.Y) == true;
        bool keep;
        switch (msg)
        {
            case NativeMethods.WM_LBUTTONDOWN: keep = _leftBlocked = Over(); break;
            case NativeMethods.WM_LBUTTONUP: keep = _leftBlocked; _leftBlocked = false; break;
            case NativeMethods.WM_RBUTTONDOWN: keep = _rightBlocked = Over(); break;
            case NativeMethods.WM_RBUTTONUP: keep = _rightBlocked; _rightBlocked = false; break;
            case NativeMethods.WM_MBUTTONDOWN: keep = _middleBlocked = _aggressive && Over(); break;
            case NativeMethods.WM_MBUTTONUP: keep = _middleBlocked; _middleBlocked = false; break;
            case NativeMethods.WM_MOUSEWHEEL: keep = _aggressive && Over(); break;
            default: return false;
        }
        if (keep) Forward(msg, info);
        return keep;
    }

    // Posts the kept message to the overlay window, in its client coordinates.
    private static void Forward(int msg, NativeMethods.MSLLHOOKSTRUCT info)
    {
        if (_overlayHwnd == IntPtr.Zero) return;
        var pt = info.pt;
        if (msg == NativeMethods.WM_MOUSEWHEEL)
        {
            // The wheel message carries screen coordinates and the delta in the high word.
            NativeMethods.PostMessage(_overlayHwnd, msg, (IntPtr)(int)(info.mouseData & 0xFFFF0000), MakeLParam(pt));
            return;
        }
        NativeMethods.ScreenToClient(_overlayHwnd, ref pt);
        int buttons = msg switch
        {
            NativeMethods.WM_LBUTTONDOWN => 0x0001,
            NativeMethods.WM_RBUTTONDOWN => 0x0002,
            NativeMethods.WM_MBUTTONDOWN => 0x0010,
            _ => 0,
        };
        NativeMethods.PostMessage(_overlayHwnd, msg, (IntPtr)buttons, MakeLParam(pt));
    }

    private static IntPtr MakeLParam(NativeMethods.POINT pt) => (IntPtr)((pt.Y << 16) | (pt.X & 0xFFFF));
}
