using Microsoft.Win32;

namespace Solmeto.Settings
{
    /// <summary>
    /// The app's value under the current user's Run key, which starts it when the user signs in.
    /// </summary>
    internal static class StartupRegistration
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Renaming this leaves a value stored under the old name in the Run key.
        /// </summary>
        private const string ValueName = "Glean";

        public static bool IsRegistered()
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            // A value that is not a string counts as not registered.
            return key?.GetValue(ValueName) is string;
        }

        public static void Register(string? exePath)
        {
            if (string.IsNullOrEmpty(exePath))
            {
                return;
            }

            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            // The quotes keep a path that contains spaces whole when Windows runs it at sign-in.
            key.SetValue(ValueName, $"\"{exePath}\"");
        }

        public static void Unregister()
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            // A missing key or a missing value is not an error.
            key?.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
