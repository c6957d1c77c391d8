/*
 * Declares Win32 calls from user32 and dwmapi. SetRoundedCorners passes attribute 33 with an int
 * value of 2 to DwmSetWindowAttribute for the given window handle, with size 4, the byte width of
 * that int.
 */
using System;
using System.Runtime.InteropServices;

namespace ExportSolidPlugin;

internal static class NativeMethods {
    [DllImport("user32.dll")] public static extern bool   ReleaseCapture();
    [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
    [DllImport("dwmapi.dll")] private  static extern int  DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    public static void SetRoundedCorners(IntPtr handle) {
        int cornerPreference = 2;
        DwmSetWindowAttribute(handle, 33, ref cornerPreference, 4);
    }
}
