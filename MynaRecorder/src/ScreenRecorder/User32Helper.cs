using System;
using System.Runtime.InteropServices;

namespace MynaRecorder.ScreenRecorder
{
    static class User32Helper
    {
        const int SW_MAXIMIZE = 3;

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Maximises the window so the helper captures it at full size; windows only.
        /// </summary>
        public static void Maximise(IntPtr hwnd)
        {
            ShowWindow(hwnd, SW_MAXIMIZE);
        }
    }
}
