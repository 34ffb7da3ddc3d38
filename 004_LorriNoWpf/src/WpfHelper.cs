using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace SelvevexWpf
{
    /// <summary>
    /// Removes caption buttons from a window whose handle exists (from OnSourceInitialized on).
    /// </summary>
    public static class WpfHelper
    {
        private const int GWL_STYLE = -16;
        private const uint WS_SYSMENU = 0x00080000;
        private const uint WS_MINIMIZEBOX = 0x00020000;
        private const uint WS_MAXIMIZEBOX = 0x00010000;

        [DllImport("user32.dll")]
        private static extern uint GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, uint newStyle);

        private static void RemoveWindowStyle(Window win, uint toRemove)
        {
            IntPtr hWnd = new WindowInteropHelper(win).Handle;
            SetWindowLong(hWnd, GWL_STYLE, GetWindowLong(hWnd, GWL_STYLE) & ~toRemove);
        }

        public static void RemoveMinMax(Window win)
        {
            RemoveWindowStyle(win, WS_MINIMIZEBOX | WS_MAXIMIZEBOX);
        }

        /// <summary>
        /// Removes the system menu and with it the close button.
        /// </summary>
        public static void RemoveClose(Window win)
        {
            RemoveWindowStyle(win, WS_SYSMENU);
        }
    }
}
