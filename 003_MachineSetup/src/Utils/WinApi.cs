using System;
using System.Runtime.InteropServices;

namespace MachineSetup.Utils
{
    /// <summary>
    /// Window calls of user32 and kernel32, to bring the console back to the front after a setup
    /// program has shown its own windows.
    /// </summary>
    public static class WinApi
    {
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern IntPtr SetFocus(IntPtr hWnd);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetConsoleWindow();
    }
}
