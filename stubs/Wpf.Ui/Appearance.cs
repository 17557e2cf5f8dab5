// Stand-in for the Wpf.Ui control library (not served by the package registry): light and dark
// theme values for the brushes the app names, and a watcher for the Windows light/dark choice.
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance
{
    /// <summary>The theme an application shows.</summary>
    public enum ApplicationTheme
    {
        Light,
        Dark,
    }

    /// <summary>The theme Windows is set to for apps.</summary>
    public enum SystemTheme
    {
        Light,
        Dark,
    }

    /// <summary>Reads the Windows apps light/dark choice.</summary>
    public static class SystemThemeManager
    {
        private static SystemTheme? _cached;

        public static SystemTheme GetCachedSystemTheme() => _cached ?? ReadSystemTheme();

        /// <summary>Reads the choice afresh and caches it.</summary>
        internal static SystemTheme ReadSystemTheme()
        {
            try
            {
                var value = Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                    "AppsUseLightTheme",
                    1);
                _cached = value is int light && light == 0 ? SystemTheme.Dark : SystemTheme.Light;
            }
            catch
            {
                _cached = SystemTheme.Light;
            }

            return _cached.Value;
        }
    }

    /// <summary>Puts the light or dark brush values into the application's resources.</summary>
    public static class ApplicationThemeManager
    {
        public delegate void ThemeChangedEvent(ApplicationTheme currentApplicationTheme, Color systemAccent);

        public static event ThemeChangedEvent? Changed;

        public static void Apply(ApplicationTheme applicationTheme, WindowBackdropType backgroundEffect = WindowBackdropType.Mica, bool updateAccent = true)
        {
            var resources = Application.Current?.Resources;
            if (resources is null)
            {
                return;
            }

            bool dark = applicationTheme == ApplicationTheme.Dark;
            resources["ApplicationBackgroundBrush"] = Brush(dark ? "#202020" : "#FAFAFA");
            resources["ControlStrokeColorDefaultBrush"] = Brush(dark ? "#3D3D3D" : "#E5E5E5");
            resources["TextFillColorPrimaryBrush"] = Brush(dark ? "#FFFFFF" : "#1B1B1B");
            resources["TextFillColorSecondaryBrush"] = Brush(dark ? "#C5C5C5" : "#5F5F5F");

            Changed?.Invoke(applicationTheme, SystemColors.HighlightColor);
        }

        private static SolidColorBrush Brush(string color)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            brush.Freeze();
            return brush;
        }
    }

    /// <summary>Re-applies the theme while a window lives when Windows switches between light and dark.</summary>
    public static class SystemThemeWatcher
    {
        private const int WM_SETTINGCHANGE = 0x001A;

        public static void Watch(Window? window, WindowBackdropType backdrop = WindowBackdropType.Mica, bool updateAccents = true)
        {
            if (window is null)
            {
                return;
            }

            void Hook()
            {
                var source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
                source?.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
                {
                    if (msg == WM_SETTINGCHANGE)
                    {
                        var before = SystemThemeManager.GetCachedSystemTheme();
                        var now = SystemThemeManager.ReadSystemTheme();
                        if (now != before)
                        {
                            ApplicationThemeManager.Apply(now == SystemTheme.Dark ? ApplicationTheme.Dark : ApplicationTheme.Light, backdrop, updateAccents);
                        }
                    }

                    return IntPtr.Zero;
                });
            }

            if (window.IsLoaded)
            {
                Hook();
            }
            else
            {
                window.Loaded += (_, _) => Hook();
            }
        }
    }
}
