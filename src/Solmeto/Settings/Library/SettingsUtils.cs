using System.Text.Json;
using ManagedCommon;

namespace Microsoft.PowerToys.Settings.UI.Library
{
    /// <summary>
    /// Reads and writes one JSON settings file per module under the app's data folder.
    /// </summary>
    public sealed class SettingsUtils
    {
        private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

        public static SettingsUtils Default { get; } = new();

        /// <summary>The file that holds <paramref name="moduleName"/>'s settings.</summary>
        internal static string SettingsFilePath(string moduleName)
            => Path.Combine(Constants.SolmetoSettingsPath(), $"{moduleName}.json");

        /// <summary>
        /// Returns the stored settings, or the defaults when the file is missing or unreadable.
        /// </summary>
        public T GetSettingsOrDefault<T>(string moduleName)
            where T : new()
        {
            try
            {
                var path = SettingsFilePath(moduleName);
                if (File.Exists(path))
                {
                    return JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new T();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to read settings of {moduleName}", ex);
            }

            return new T();
        }

        internal void SaveSettings<T>(T settings, string moduleName)
        {
            var path = SettingsFilePath(moduleName);
            Directory.CreateDirectory(Constants.SolmetoSettingsPath());
            File.WriteAllText(path, JsonSerializer.Serialize(settings, JsonOpts));
        }
    }
}
