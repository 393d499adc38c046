/*
 * Hides or shows this program's console window through Win32 calls. GetConsoleWindow gets the
 * window handle, and ShowWindow applies SW_HIDE or SW_SHOW to it.
 */
using System;
using System.Runtime.InteropServices;

namespace UnityWatchdog2
{
    class WindowConfig
    {
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        public static void HideWindow()
        {
            ShowWindow(GetConsoleWindow(), SW_HIDE);
        }

        /// <summary>
        /// Shares its name with the extern method; calls resolve by argument count.
        /// </summary>
        public static void ShowWindow()
        {
            ShowWindow(GetConsoleWindow(), SW_SHOW);
        }
    }
}
