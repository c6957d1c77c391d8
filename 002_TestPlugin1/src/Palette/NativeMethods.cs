/*
 * Declares P/Invoke entry points into user32 for window messages and redrawing. The two
 * SendMessage overloads differ only in lParam, passing either a raw pointer or a RECT by reference
 * that the callee can read or fill. RECT uses sequential layout so its four ints match the native
 * field order.
 */
using System;
using System.Runtime.InteropServices;

namespace ExportSolidPlugin.Palette
{
    internal static class NativeMethods
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        [DllImport("user32.dll", SetLastError = false)]
        internal static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = false)]
        internal static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref RECT lParam);

        [DllImport("user32.dll")]
        internal static extern bool RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, uint flags);

        [DllImport("user32.dll")]
        internal static extern bool LockWindowUpdate(IntPtr hWnd);
    }
}
