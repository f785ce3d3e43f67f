/*
 * Declares P/Invoke calls that move or resize a window and read its screen rectangle. Because
 * SetLastError is set, a failure's code can be read with Marshal.GetLastWin32Error right after the
 * call.
 */
using System;
using System.Runtime.InteropServices;

namespace AC.Launcher.Utility
{
    internal static class NativeMethods
    {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, SetWindowPosFlags uFlags);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetWindowRect(HandleRef hWnd, out RECT lpRect);
    }
}
