using System;
using System.Runtime.InteropServices;

namespace WpfApp1
{
    /// <summary>
    /// user32 calls that bring the running instance's window to the front (App.xaml.cs).
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    }
}
