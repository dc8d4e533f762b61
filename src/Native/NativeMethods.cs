/*
 * Declares the Win32 entry points, input structures, flags and mouse message numbers used by the
 * keyboard simulator, the mouse simulator and the low-level mouse hook. The INPUT, MOUSEINPUT and
 * KEYBDINPUT layouts follow the Win32 ones, so an INPUT array can go to SendInput with
 * Marshal.SizeOf<INPUT>() as its size. The hook delegate passed to SetWindowsHookEx must be kept
 * referenced by its caller while the hook is installed, or the garbage collector may free it.
 */
using System;
using System.Runtime.InteropServices;

namespace AccessibleGameControls.Native;

/// <summary>
/// Win32 declarations for the input layer (KeyboardSimulator, MouseSimulator, MouseInterceptor).
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Values for INPUT.type, which tell Windows whether the union holds a MOUSEINPUT or a
    /// KEYBDINPUT.
    /// </summary>
    public const uint INPUT_MOUSE = 0;
    public const uint INPUT_KEYBOARD = 1;

    /// <summary>
    /// Flags OR'ed into KEYBDINPUT.dwFlags; with KEYEVENTF_SCANCODE Windows ignores wVk and
    /// identifies the key by wScan alone.
    /// </summary>
    public const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
    public const uint KEYEVENTF_KEYUP = 0x0002;
    public const uint KEYEVENTF_SCANCODE = 0x0008;

    /// <summary>
    /// Each DOWN flag has a matching UP flag; a click is one event with the DOWN flag followed by
    /// one with the UP flag.
    /// </summary>
    public const uint MOUSEEVENTF_LEFTDOWN = 0x0002;
    public const uint MOUSEEVENTF_LEFTUP = 0x0004;
    public const uint MOUSEEVENTF_RIGHTDOWN = 0x0008;
    public const uint MOUSEEVENTF_RIGHTUP = 0x0010;
    public const uint MOUSEEVENTF_MIDDLEDOWN = 0x0020;
    public const uint MOUSEEVENTF_MIDDLEUP = 0x0040;

    /// <summary>
    /// Map type for MapVirtualKey that turns a virtual-key code into a scan code.
    /// </summary>
    public const uint MAPVK_VK_TO_VSC = 0;

    /// <summary>
    /// Hook id for SetWindowsHookEx; the WM_ values below are the wParam values the low-level hook
    /// receives.
    /// </summary>
    public const int WH_MOUSE_LL = 14;
    public const int WM_MOUSEMOVE = 0x0200;
    public const int WM_LBUTTONDOWN = 0x0201;
    public const int WM_LBUTTONUP = 0x0202;
    public const int WM_RBUTTONDOWN = 0x0204;
    public const int WM_RBUTTONUP = 0x0205;
    public const int WM_MBUTTONDOWN = 0x0207;
    public const int WM_MBUTTONUP = 0x0208;
    public const int WM_MOUSEWHEEL = 0x020A;

    /// <summary>
    /// Sequential layout puts the union after the uint type with the union's own alignment, which
    /// on 64-bit is 8 because of the IntPtr members.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public uint type;
        public InputUnion U;
    }

    /// <summary>
    /// Both members start at offset 0, so the union is as large as MOUSEINPUT, the larger of the
    /// two.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSLLHOOKSTRUCT
    {
        public POINT pt;
        /// <summary>
        /// For WM_MOUSEWHEEL the high word holds the signed wheel delta, which is what gets
        /// forwarded to the overlay.
        /// </summary>
        public uint mouseData;
        public uint flags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    public delegate IntPtr LowLevelMouseProc(int nCode, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Returns the number of events inserted; SetLastError lets Marshal.GetLastWin32Error read the
    /// cause when that is 0.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    /// <summary>
    /// Takes the key and scan code as bytes, so codes above 255 would be truncated.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

    [DllImport("user32.dll")]
    public static extern uint MapVirtualKey(uint uCode, uint uMapType);

    /// <summary>
    /// With thread id 0 and the current module handle the hook is global; a low-level hook runs on
    /// the installing thread, which needs a message loop.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// A null name gives the handle of the calling process's executable.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr GetModuleHandle(string? lpModuleName);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Converts the point in place from screen to the window's client coordinates.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ScreenToClient(IntPtr hWnd, ref POINT lpPoint);
}
