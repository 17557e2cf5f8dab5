namespace ManagedCommon
{
    /// <summary>
    /// Appends timestamped lines to a daily log file. A call before <see cref="InitializeLogger"/>,
    /// or a write that fails, is dropped without throwing.
    /// </summary>
    public static class Logger
    {
        private static readonly object WriteLock = new();
        private static string? _folder;

        /// <summary>
        /// Sets the folder the log files go to, creating it when missing.
        /// </summary>
        public static void InitializeLogger(string folder)
        {
            Directory.CreateDirectory(folder);
            _folder = folder;
        }

        public static void LogError(string message) => Write("Error", message, null, null);

        public static void LogError(string message, Exception? ex) => Write("Error", message, ex, null);

        public static void LogError(string message, Exception? ex, string callerName) => Write("Error", message, ex, callerName);

        public static void LogWarning(string message) => Write("Warning", message, null, null);

        public static void LogInfo(string message) => Write("Info", message, null, null);

        private static void Write(string level, string message, Exception? ex, string? callerName)
        {
            var folder = _folder;
            if (folder is null)
            {
                return;
            }

            var caller = callerName is null ? string.Empty : $" [{callerName}]";
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}]{caller} {message}";
            if (ex is not null)
            {
                line += Environment.NewLine + ex;
            }

            try
            {
                lock (WriteLock)
                {
                    File.AppendAllText(Path.Combine(folder, $"Log_{DateTime.Now:yyyy-MM-dd}.txt"), line + Environment.NewLine);
                }
            }
            catch
            {
                // Logging must never take the app down.
            }
        }
    }
}
