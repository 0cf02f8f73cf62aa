/*
 * Colors a window's DWM border: the system highlight color while the window is active and the
 * default color while it is not. After Attach, the window's SourceInitialized, Activated and
 * Deactivated events apply the change.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace API_Inspector
{
    public static class WindowGlowEffect
    {
        private const int DWMWA_BORDER_COLOR = 34;
        private const uint DWMWA_COLOR_DEFAULT = 0xFFFFFFFF;

        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int dwAttribute, ref uint pvAttribute, uint cbAttribute);

        /// <summary>
        /// Call it before the window's handle exists so that the SourceInitialized hook can color
        /// the border on first show.
        /// </summary>
        public static void Attach(Window window)
        {
            window.SourceInitialized += (_, _) => ApplyActiveBorderColor(window);
            window.Activated += (_, _) => ApplyActiveBorderColor(window);
            window.Deactivated += (_, _) => ApplyInactiveBorderColor(window);
        }

        public static void ApplyActiveBorderColor(Window window)
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            // With no handle yet there is nothing to color; SourceInitialized applies the color
            // once a handle exists.
            if (hwnd == IntPtr.Zero)
                return;

            // Use the system highlight color as a COLORREF (0x00BBGGRR)
            var highlight = SystemColors.HighlightColor;
            // Packs WPF's RGB into COLORREF order; R=0x00, G=0x78, B=0xD7 gives 0x00D77800.
            uint color = (uint)highlight.B << 16 | (uint)highlight.G << 8 | highlight.R;

            DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref color, sizeof(uint));
        }

        public static void ApplyInactiveBorderColor(Window window)
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero)
                return;

            uint color = DWMWA_COLOR_DEFAULT; // Revert to default when deactivated
            DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref color, sizeof(uint));
        }
    }
}
