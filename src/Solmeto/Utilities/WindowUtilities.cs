using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using ManagedCommon;
using Microsoft.PowerToys.Settings.UI.Library;
using Windows.Foundation;
using Point = System.Windows.Point;

namespace Solmeto.Utilities
{
    /// <summary>
    /// Provides utility methods for managing and interacting with application windows.
    /// </summary>
    public static class WindowUtilities
    {
        /// <summary>
        /// Launches the OCR overlay on every screen.
        /// </summary>
        public static void LaunchOCROverlayOnEveryScreen()
        {
            // The overlays are created only once. If any overlay window still exists, the launch
            // is ignored, so no screen gets a second overlay.
            if (IsOCROverlayCreated())
            {
                Logger.LogWarning("Tried to launch the overlay, but it has been already created.");
                return;
            }

            Logger.LogInfo("Adding Overlays for each screen");
            // Missing settings or properties fall back to live mode, with no frozen screenshot.
            bool stillImageMode = SettingsUtils.Default.GetSettingsOrDefault<SolmetoSettings>(SolmetoSettings.ModuleName)?.Properties.StillImageModeEnabled ?? false;

            // Launch the OCR overlay on every other monitor, then the primary monitor. This prevents positioning issues with multiple monitors of different scaling
            // https://stackoverflow.com/questions/70768333/how-to-guarantee-the-window-position-in-desktop-bridge-multiple-monitors-with-di
            foreach (var screen in System.Windows.Forms.Screen.AllScreens.OrderBy(s => s.Primary ? 1 : 0))
            {
                DpiScale screenDpiScale = screen.GetDpi();
                Logger.LogInfo($"screen {screen}, dpiScale {screenDpiScale.DpiScaleX}, {screenDpiScale.DpiScaleY}");

                Bitmap? screenshot = null;
                if (stillImageMode)
                {
                    // Screen bounds are in device pixels, so the bitmap matches this monitor pixel
                    // for pixel. It is taken before this screen's overlay is shown, so the overlay
                    // is not in the image.
                    screenshot = new Bitmap(screen.Bounds.Width, screen.Bounds.Height, PixelFormat.Format32bppArgb);
                    using Graphics graphicsScreenshot = Graphics.FromImage(screenshot);
                    graphicsScreenshot.CopyFromScreen(screen.Bounds.Left, screen.Bounds.Top, 0, 0, screenshot.Size, CopyPixelOperation.SourceCopy);
                }

                // The screenshot is not disposed here; it is handed to the overlay.
                OCROverlay overlay = new OCROverlay(screen.Bounds, screenDpiScale, screenshot);
                overlay.Show();
            }
        }

        /// <summary>
        /// Checks is the OCR overlay windows have been created.
        /// </summary>
        internal static bool IsOCROverlayCreated()
        {
            // A single overlay on any screen counts as created.
            foreach (Window window in Application.Current.Windows)
            {
                if (window is OCROverlay)
                {
                    return true;
                }
            }

            return false;
        }

        internal static void CloseAllOCROverlays()
        {
            // Close all OCR windows
            foreach (Window window in Application.Current.Windows)
            {
                if (window is OCROverlay overlay)
                {
                    overlay.Close();
                }
            }
        }

        internal static void CloseOtherOCROverlays(OCROverlay except)
        {
            // Close other OCR windows
            foreach (Window window in Application.Current.Windows)
            {
                if (window is OCROverlay overlay && overlay != except)
                {
                    overlay.Close();
                }
            }
        }

        /// <summary>
        /// Activates the specified WPF window, ensuring it is brought to the foreground.
        /// </summary>
        /// <param name="window">The WPF window to activate.</param>
        public static void ActivateWindow(System.Windows.Window window)
        {
            var windowHandle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            IntPtr foregroundWindowHandle = OSInterop.GetForegroundWindow();

            // IntPtr.Zero skips the process id; only the owning thread id is used.
            uint targetWindowThreadId = OSInterop.GetWindowThreadProcessId(windowHandle, IntPtr.Zero);
            uint foregroundWindowThreadId = OSInterop.GetWindowThreadProcessId(foregroundWindowHandle, IntPtr.Zero);

            // Windows usually refuses a foreground change requested by a thread other than the
            // foreground one. Attaching the input queues lets SetForegroundWindow succeed, and
            // detaching afterwards stops the threads from sharing input state.
            if (targetWindowThreadId != foregroundWindowThreadId)
            {
                // Attaching thread inputs to handle windows activation
                _ = OSInterop.AttachThreadInput(targetWindowThreadId, foregroundWindowThreadId, true);

                _ = OSInterop.SetForegroundWindow(windowHandle);

                // Detaching thread inputs
                _ = OSInterop.AttachThreadInput(targetWindowThreadId, foregroundWindowThreadId, false);
            }
            else
            {
                _ = OSInterop.SetForegroundWindow(windowHandle);
            }
        }

        internal static void OcrOverlayKeyDown(System.Windows.Input.Key key, bool? isActive = null)
        {
            WindowCollection windows = System.Windows.Application.Current.Windows;

            // Escape closes every overlay; the key, Escape included, is then forwarded to each
            // overlay in the collection read above.
            if (key is System.Windows.Input.Key.Escape)
            {
                CloseAllOCROverlays();
            }

            foreach (Window window in windows)
            {
                if (window is OCROverlay overlay)
                {
                    overlay.KeyPressed(key, isActive);
                }
            }
        }
    }
}
