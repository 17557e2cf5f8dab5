using System.Windows;
using System.Windows.Media;

namespace Solmeto.Helpers
{
    /// <summary>
    /// Utility class for clipping the mouse cursor movement area, restricting it to within a specified element's bounds.
    /// </summary>
    public static class CursorClipper
    {
        /// <summary>
        /// Clip the cursor movement area to within the extension of given element
        /// Mouse cursor will not be able to move outside of this area.
        /// </summary>
        /// <param name="element">Element to specify cursor movement area in</param>
        public static bool ClipCursor(FrameworkElement element)
        {
            // PointToScreen already returns device pixels, so only the size needs DPI scaling
            // below.
            Point elementScreenCoord = element.PointToScreen(new Point(0, 0));

            PresentationSource source = PresentationSource.FromVisual(element);
            // Without a composition target there is no device transform, so nothing is clipped and
            // false is returned.
            if (source?.CompositionTarget == null)
            {
                return false;
            }

            double dpiXOnScreen = 96.0 * source.CompositionTarget.TransformToDevice.M11;
            double dpiYOnScreen = 96.0 * source.CompositionTarget.TransformToDevice.M22;

            // Example at 150% scaling, M11 = 1.5: dpi 144, width 99.5 gives (99.5 + 1) * 144 / 96
            // = 150.75, truncated to 150. The extra unit keeps the right and bottom edges
            // reachable.
            int widthOnScreen = (int)((element.ActualWidth + 1.0) * dpiXOnScreen / 96.0);
            int heightOnScreen = (int)((element.ActualHeight + 1.0) * dpiYOnScreen / 96.0);

            OSInterop.RECT rect = new OSInterop.RECT
            {
                Left = (int)elementScreenCoord.X,
                Top = (int)elementScreenCoord.Y,
                Right = (int)elementScreenCoord.X + widthOnScreen, // for some reason you have to add a pixel to align well.
                Bottom = (int)elementScreenCoord.Y + heightOnScreen,
            };

            // The clip is system-wide and stays until UnClipCursor or another ClipCursor call.
            return OSInterop.ClipCursor(ref rect);
        }

        /// <summary>
        /// Unclip the cursor. Cursor movement area will be entire screen(s)
        /// </summary>
        public static bool UnClipCursor() => OSInterop.ClipCursor(IntPtr.Zero);
    }
}
