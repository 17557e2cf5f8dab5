/*
 * Counts translations per local calendar day in a small JSON file, with a separate file for each
 * user. Every call goes through TryRead and Write under one per-instance lock and reads the file
 * again rather than caching it. A stored record from another day or another user counts as zero,
 * and Increment then starts again at 1 and overwrites it.
 */
namespace Solmeto.Services.Subscription.Local
{
    internal sealed class UsageCounter
    {
        private readonly object _lock = new();
        private readonly string _userId;
        private readonly string _filePath;

        public UsageCounter(string userId = "", string? baseDir = null)
        {
            _userId = userId;
            _filePath = MakeFilePath(userId, baseDir);
        }

        public int GetTodayCount()
        {
            lock (_lock)
            {
                var record = TryRead();
                return record is not null && record.Date == Today() && record.UserId == _userId
                    ? record.TranslationCount
                    : 0;
            }
        }

        public void Increment()
        {
            lock (_lock)
            {
                var record  = TryRead();
                var today   = Today();
                // Example: today's record with a count of 4 becomes 5. A record from yesterday,
                // one with a different user id, or an unreadable file gives 1.
                var count   = record?.Date == today && record.UserId == _userId ? record.TranslationCount + 1 : 1;
                Write(new UsageRecord { Date = today, UserId = _userId, TranslationCount = count });
            }
        }

        private UsageRecord? TryRead()
        {
            try
            {
                // A missing, unreadable or malformed file reads as null, which both callers treat
                // as a count of zero.
                if (!System.IO.File.Exists(_filePath)) return null;
                var json = System.IO.File.ReadAllText(_filePath);
                return System.Text.Json.JsonSerializer.Deserialize<UsageRecord>(json);
            }
            catch { return null; }
        }

        private void Write(UsageRecord record)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_filePath)!);
                var json = System.Text.Json.JsonSerializer.Serialize(record);
                System.IO.File.WriteAllText(_filePath, json);
            }
            catch (Exception ex) { ManagedCommon.Logger.LogError("UsageCounter: failed to write: " + ex.Message); }
        }

        private static string MakeFilePath(string userId, string? baseDir)
        {
            // An empty user id maps to usage.json. Any other id uses the first 16 hex characters
            // of the SHA-256 of its UTF-8 bytes, so the id itself does not appear in the file
            // name.
            var fileName = string.IsNullOrEmpty(userId)
                ? "usage.json"
                : "usage-" + Convert.ToHexString(System.Security.Cryptography.SHA256
                    .HashData(System.Text.Encoding.UTF8.GetBytes(userId))).Substring(0, 16) + ".json";
            return System.IO.Path.Combine(baseDir ?? ManagedCommon.Constants.SolmetoSettingsPath(), fileName);
        }

        /// <summary>
        /// Uses local time, so the count resets at local midnight. The invariant culture keeps the
        /// stored format fixed.
        /// </summary>
        private static string Today() => DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        private sealed class UsageRecord
        {
            public string Date             { get; set; } = string.Empty;
            public int    TranslationCount { get; set; }
            public string UserId           { get; set; } = string.Empty;
        }
    }
}
