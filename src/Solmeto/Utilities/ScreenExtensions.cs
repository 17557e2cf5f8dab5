using System.Windows;

namespace Solmeto.Utilities
{
    /// <summary>
    /// Extension methods for <see cref="System.Windows.Forms.Screen"/>.
    /// </summary>
    public static class ScreenExtensions
    {
        /// <summary>
        /// Returns the effective DPI scale of the monitor behind the screen (1.0 at 96 DPI).
        /// </summary>
        /// <param name="screen">The screen whose monitor is asked.</param>
        public static DpiScale GetDpi(this System.Windows.Forms.Screen screen)
        {
            // The centre of the bounds always lies on this screen's own monitor.
            var center = new OSInterop.POINT
            {
                X = screen.Bounds.Left + (screen.Bounds.Width / 2),
                Y = screen.Bounds.Top + (screen.Bounds.Height / 2),
            };
            IntPtr monitor = OSInterop.MonitorFromPoint(center, OSInterop.MONITOR_DEFAULTTONEAREST);

            // A failed call (non-zero HRESULT) counts as 100% scaling.
            if (OSInterop.GetDpiForMonitor(monitor, OSInterop.MDT_EFFECTIVE_DPI, out uint dpiX, out uint dpiY) != 0)
            {
                return new DpiScale(1.0, 1.0);
            }

            return new DpiScale(dpiX / 96.0, dpiY / 96.0);
        }
    }
}
