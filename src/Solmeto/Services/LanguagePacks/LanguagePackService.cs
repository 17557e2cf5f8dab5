/*
 * Installs and removes Windows OCR language capabilities by running an embedded PowerShell script
 * with elevation through the runas verb, then reports which packs actually changed state.
 * InstallAsync and UninstallAsync filter the requested tags, take the shared Gate, extract the
 * script to a uniquely named file kept open until the run ends, start it, and poll until the
 * process exits. For installs the script is handed a progress file path, which ReportProgress
 * parses into the ActiveInstall fields and the caller's IProgress. The result is judged afterwards
 * by asking OcrEngine about each tag again, not by the process exit code.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ManagedCommon;
using Windows.Globalization;
using Windows.Media.Ocr;

namespace Solmeto.Services.LanguagePacks;

public static class LanguagePackService
{
    // Serializes install/uninstall subprocess launches. The engine holds the union of all
    // installed languages, so an operation must not race another or interleave capabilities.
    private static readonly SemaphoreSlim Gate = new(1, 1);

    // Win32Exception.NativeErrorCode for ERROR_CANCELLED: the user declined the UAC prompt.
    private const int ErrorCancelled = 1223;

    /// <summary>
    /// Matched as the suffix of the embedded resource name, and also swept as a fixed file name in
    /// the settings folder.
    /// </summary>
    private const string ScriptFileName = "install-ocr-languages.ps1";
    /// <summary>
    /// Lives in the settings folder and is deleted both before and after each install run.
    /// </summary>
    private const string ProgressFileName = "ocr-progress.txt";
    /// <summary>
    /// Tag, display name and estimated size in MB. The size feeds the disk-space check in
    /// InstallAsync, where any tag not listed here counts as 80 MB.
    /// </summary>
    public static IReadOnlyList<OcrLanguagePack> Catalog { get; } =
    [
        new("en-US", "English", 60),
        new("pl-PL", "Polish", 60),
        new("de-DE", "German", 60),
        new("fr-FR", "French", 60),
        new("es-ES", "Spanish", 60),
        new("zh-Hans-CN", "Chinese Simplified", 120),
        new("ja-JP", "Japanese", 100),
    ];

    /// <summary>
    /// Written by the install loop and read from other threads through the properties below.
    /// Volatile makes each new value visible without a lock. The tag is null whenever no install
    /// loop is running; uninstall never sets it.
    /// </summary>
    private static volatile string? _activeInstallTag;
    private static volatile int _activeInstallPercent;

    public static string? ActiveInstallTag => _activeInstallTag;
    public static int ActiveInstallPercent => _activeInstallPercent;

    /// <summary>
    /// A tag counts as installed when OcrEngine supports it. A malformed tag that makes the
    /// Language constructor throw, or any other failure, counts as not installed.
    /// </summary>
    public static bool IsInstalled(string tag)
    {
        try
        {
            return OcrEngine.IsLanguageSupported(new Language(tag));
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"IsLanguageSupported('{tag}') failed: {ex.Message}");
            return false;
        }
    }

    public static async Task<InstallResult> InstallAsync(
        IReadOnlyList<string> tags, IProgress<PackProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Tags that fail IsSafeTag are dropped silently together with the installed ones, so a
        // request made only of such tags reports AlreadyInstalled.
        var pending = tags.Where(t => IsSafeTag(t) && !IsInstalled(t)).ToList();
        if (pending.Count == 0)
        {
            // Nothing to do means no disk check, no gate and no elevation prompt.
            return new InstallResult { Outcome = InstallOutcome.AlreadyInstalled };
        }

        // Guard the system drive before asking for admin.
        var neededMB = pending.Sum(t => Catalog.FirstOrDefault(p => p.Tag == t)?.EstimatedMB ?? 80);
        // The root is taken from the System folder, for example C:\ from C:\Windows\System32.
        var freeBytes = new DriveInfo(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System))!).AvailableFreeSpace;
        // Integer division rounds free space down to whole megabytes.
        var freeMB = freeBytes / (1024 * 1024);
        // Staging overhead on top of the packages themselves.
        const int overheadMB = 300;
        // Example: pending pl-PL and ja-JP need 60 + 100 = 160 MB plus 300 MB of overhead, so less
        // than 460 MB free stops here before any prompt.
        if (freeMB < neededMB + overheadMB)
        {
            // Failed lists every pending tag because nothing was attempted.
            return new InstallResult
            {
                Outcome = InstallOutcome.InsufficientDiskSpace,
                Failed = pending,
                Message = $"Not enough disk space — free at least ~{neededMB + overheadMB} MB on the system drive and try again.",
            };
        }

        // The wait honours cancellation. It sits outside the try, so a cancelled wait throws
        // before finally and Gate is released only after it was taken.
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Task.Run moves the process launch, file I/O and polling off the caller's context. If
            // ct is already cancelled, the work never starts and the await throws inside the try.
            return await Task.Run(async () =>
            {
                // Disposal at the end of the lambda closes the lock stream and deletes the
                // extracted copy on every return path, including the early ones.
                using var extracted = ExtractScript();
                var scriptPath = extracted.Path;

                var progressPath = Path.Combine(Constants.SolmetoSettingsPath(), ProgressFileName);
                // Clears a leftover file so a previous run's last line is not reported for this
                // one.
                TryDelete(progressPath);

                // Each tag passed IsSafeTag, so the quoted argument holds only letters, digits,
                // hyphens and commas.
                var languages = string.Join(",", pending);
                // Bypass applies to this one PowerShell process, so the extracted script runs
                // whatever execution policy is configured.
                var startInfo = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden " +
                                $"-File \"{scriptPath}\" -Languages \"{languages}\" -ProgressFile \"{progressPath}\"",
                    UseShellExecute = true, // required for the "runas" verb
                    Verb = "runas",         // DISM needs elevation
                    WindowStyle = ProcessWindowStyle.Hidden,
                };

                Process? proc;
                // A declined prompt is kept apart from other launch errors so callers can show a
                // distinct outcome. In both cases every pending tag is put in Failed.
                try { proc = Process.Start(startInfo); }
                catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
                {
                    Logger.LogWarning("OCR pack install: administrator access was declined.");
                    return new InstallResult { Outcome = InstallOutcome.ElevationDeclined, Failed = pending };
                }
                catch (Exception ex)
                {
                    Logger.LogError("OCR pack install: could not launch the elevated installer.", ex);
                    return new InstallResult
                    {
                        Outcome = InstallOutcome.LaunchFailed,
                        Failed = pending,
                        Message = ex.Message,
                    };
                }

                // With shell execution, Process.Start can return null when no new process is
                // started. That case is treated as a launch failure.
                if (proc is null)
                {
                    return new InstallResult { Outcome = InstallOutcome.LaunchFailed, Failed = pending };
                }

                // Ties the process handle's disposal to the end of the lambda.
                using var _ = proc;
                Logger.LogInfo("OCR pack install started for: " + languages);

                // Label the first pack as soon as the subprocess starts instead of waiting for the file.
                _activeInstallTag = pending[0];
                // Polls every 400 ms until the elevated process exits. Cancelling only ends the
                // wait; the process is not killed, and the code moves straight on to checking
                // results.
                while (!proc.HasExited)
                {
                    ReportProgress(progressPath, progress);
                    try { await Task.Delay(400, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
                // One more read after exit picks up the last line written before the script ended.
                ReportProgress(progressPath, progress);
                TryDelete(progressPath);
                // Resets the shared state so the ActiveInstall properties show that no install is
                // in progress.
                _activeInstallTag = null;
                _activeInstallPercent = 0;

                // Each tag is queried again, so the split reflects the system's state whatever the
                // script itself reported.
                var installed = pending.Where(IsInstalled).ToList();
                var failed = pending.Where(t => !IsInstalled(t)).ToList();

                Logger.LogInfo($"OCR pack install finished. Installed: [{string.Join(",", installed)}] Failed: [{string.Join(",", failed)}]");

                if (failed.Count == 0)
                {
                    return new InstallResult { Outcome = InstallOutcome.Success, Installed = installed };
                }

                // Per-language errors are taken from this JSON log in the settings folder. When
                // none match, a generic hint is used instead.
                var logPath = Path.Combine(Constants.SolmetoSettingsPath(), "ocr-language-install.log");
                var errText = ReadInstallErrorsFromLog(logPath, failed);
                // PartialFailure also covers the case where every pending pack failed, with
                // Installed left empty.
                return new InstallResult
                {
                    Outcome = InstallOutcome.PartialFailure,
                    Installed = installed,
                    Failed = failed,
                    Message = errText is not null
                        ? "Some packs did not finish: " + errText
                        : "Some packs did not finish. Check your internet connection, or restart Windows and try again.",
                };
            }, ct).ConfigureAwait(false);
        }
        finally { Gate.Release(); }
    }

    public static async Task<UninstallResult> UninstallAsync(
        IReadOnlyList<string> tags, CancellationToken ct = default)
    {
        // Only tags the engine currently supports go on to removal. If there are none, no prompt
        // is shown and no script is extracted.
        var pending = tags.Where(IsInstalled).ToList();
        if (pending.Count == 0)
        {
            return new UninstallResult { Outcome = UninstallOutcome.AlreadyNotInstalled };
        }

        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await Task.Run(async () =>
            {
                using var extracted = ExtractScript();
                var scriptPath = extracted.Path;
                var languages = string.Join(",", pending);
                var startInfo = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden " +
                                $"-File \"{scriptPath}\" -Languages \"{languages}\" -Action \"Uninstall\"",
                    UseShellExecute = true, // required for the "runas" verb
                    Verb = "runas",         // DISM /Remove-Capability needs elevation
                    WindowStyle = ProcessWindowStyle.Hidden,
                };

                Process? proc;
                try { proc = Process.Start(startInfo); }
                catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
                {
                    Logger.LogWarning("OCR pack uninstall: administrator access was declined.");
                    return new UninstallResult { Outcome = UninstallOutcome.ElevationDeclined, Failed = pending };
                }
                catch (Exception ex)
                {
                    Logger.LogError("OCR pack uninstall: could not launch the elevated uninstaller.", ex);
                    return new UninstallResult { Outcome = UninstallOutcome.LaunchFailed, Failed = pending, Message = ex.Message };
                }

                if (proc is null)
                {
                    return new UninstallResult { Outcome = UninstallOutcome.LaunchFailed, Failed = pending };
                }

                using var _ = proc;
                Logger.LogInfo("OCR pack uninstall started for: " + languages);

                // No progress file is passed for uninstall, so this loop only waits. Cancelling
                // ends the wait without stopping the process.
                while (!proc.HasExited)
                {
                    try { await Task.Delay(400, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }

                // A tag counts as removed once the engine no longer supports it, checked after
                // exit or after the wait was cancelled.
                var removed = pending.Where(t => !IsInstalled(t)).ToList();
                var failed = pending.Where(IsInstalled).ToList();

                Logger.LogInfo($"OCR pack uninstall finished. Removed: [{string.Join(",", removed)}] Failed: [{string.Join(",", failed)}]");

                if (failed.Count == 0)
                {
                    return new UninstallResult { Outcome = UninstallOutcome.Success, Removed = removed };
                }

                return new UninstallResult
                {
                    Outcome = UninstallOutcome.PartialFailure,
                    Removed = removed,
                    Failed = failed,
                    Message = "Some packs could not be removed. Try restarting Windows and uninstalling again.",
                };
            }, ct).ConfigureAwait(false);
        }
        finally { Gate.Release(); }
    }

    // Only plain language tags (letters, digits, hyphens) may reach the command line.
    private static bool IsSafeTag(string tag)
        => !string.IsNullOrEmpty(tag) && tag.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');

    /// <summary>
    /// Copies the embedded script to a new file in the settings folder and returns it still open
    /// for reading. It first deletes the fixed-name file and any uniquely named copies it can.
    /// Copies held open by another running instance refuse deletion, and TryDelete swallows that
    /// error, so those copies stay.
    /// </summary>
    private static ExtractedScript ExtractScript()
    {
        var dir = Constants.SolmetoSettingsPath();
        // Makes sure the settings folder exists before the sweep and the copy write into it.
        Directory.CreateDirectory(dir);

        // Sweep the currently-fixed name and every uniquely-named file from previous runs
        // that a crashed or killed run left behind.
        TryDelete(Path.Combine(dir, ScriptFileName));
        try
        {
            // Any enumeration error is ignored so the sweep cannot stop the extraction.
            foreach (var stale in Directory.EnumerateFiles(dir, "install-ocr-languages-*.ps1"))
            {
                TryDelete(stale);
            }
        }
        catch { }

        // Unique name: a second instance's cleanup can no longer delete this run's script.
        var path = Path.Combine(dir, $"install-ocr-languages-{Guid.NewGuid():N}.ps1");

        var assembly = Assembly.GetExecutingAssembly();

        // Matched by suffix because manifest resource names carry a namespace-style prefix.
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(ScriptFileName, StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"Embedded resource '{ScriptFileName}' not found in {assembly.GetName().Name}.");

        // CreateNew throws if the path already exists. FileShare.None keeps other openers out
        // while the copy is being written.
        using (var resource = assembly.GetManifestResourceStream(resourceName)
            ?? throw new FileNotFoundException($"Could not open embedded resource '{resourceName}'."))
        using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            resource.CopyTo(file);
        }

        // Held open (read-only) by the caller until the run completes, so a second instance's
        // sweep cannot delete it out from under a run in flight.
        var lockStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Ownership of the open stream passes to the returned object, which the caller must
        // dispose.
        return new ExtractedScript(path, lockStream);
    }

    /// <summary>
    /// Pairs the script path with the read stream that pins the file for the length of a run.
    /// </summary>
    private sealed class ExtractedScript : IDisposable
    {
        private readonly FileStream _lock;

        public string Path { get; }

        public ExtractedScript(string path, FileStream lockStream)
        {
            Path = path;
            _lock = lockStream;
        }

        public void Dispose()
        {
            // The stream is closed first, because the file cannot be deleted while this handle,
            // which does not share delete access, is open. Delete failures are ignored.
            _lock.Dispose();
            try
            {
                if (File.Exists(Path))
                {
                    File.Delete(Path);
                }
            }
            catch { }
        }
    }

    // A file that is absent, empty, partially written or momentarily locked is simply skipped
    // until the next poll. Never block or throw into the install loop.
    private static void ReportProgress(string path, IProgress<PackProgress>? progress)
    {
        try
        {
            if (!File.Exists(path))
            {
                return;
            }

            string text;
            // FileShare.ReadWrite allows the read while the script may still have the file open
            // for writing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(fs))
            {
                text = reader.ReadToEnd();
            }

            // Expected text is "index/total tag [percent]". Example: "2/3 de-DE 45" reports Index
            // 2, Total 3, tag de-DE and 45 percent. "2/3 de-DE" gives 0 percent, while "2/0 de-DE"
            // or a single token is ignored.
            var parts = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                return;
            }
            var indexAndTotal = parts[0].Split('/');
            if (indexAndTotal.Length != 2
                || !int.TryParse(indexAndTotal[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var index)
                || !int.TryParse(indexAndTotal[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var total)
                || total <= 0)
            {
                return;
            }

            var tag = parts[1];
            // Out-of-range values are clamped, so 130 becomes 100 and -5 becomes 0. A missing or
            // non-numeric third token gives 0.
            var percent = parts.Length >= 3 && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var p)
                ? Math.Clamp(p, 0, 100)
                : 0;

            // The shared fields are updated even when no IProgress was supplied, so readers of
            // ActiveInstallTag see the pack the script is on.
            _activeInstallTag = tag;
            _activeInstallPercent = percent;
            progress?.Report(new PackProgress(index, total, tag, percent));
        }
        catch { }
    }

    /// <summary>
    /// Best effort: a missing, locked or inaccessible file is left in place without an error.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch { }
    }

    /// <summary>
    /// Expects a JSON array of objects with Language, Status and Error strings. It collects "lang:
    /// error" for entries whose Status is Failed and whose Language is one of failedTags, cuts each
    /// error to 120 characters and joins them with "; ".
    /// </summary>
    private static string? ReadInstallErrorsFromLog(string logPath, IReadOnlyList<string> failedTags)
    {
        if (!File.Exists(logPath))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(logPath));
            var errors = new List<string>();
            foreach (var entry in doc.RootElement.EnumerateArray())
            {
                var lang   = entry.GetProperty("Language").GetString();
                var status = entry.GetProperty("Status").GetString();
                // A null Language becomes an empty string, which IsSafeTag keeps out of
                // failedTags, so such entries never match.
                if (status == "Failed" && failedTags.Contains(lang ?? ""))
                {
                    var err = entry.GetProperty("Error").GetString();
                    if (!string.IsNullOrWhiteSpace(err))
                    {
                        errors.Add($"{lang}: {err[..Math.Min(err.Length, 120)]}");
                    }
                }
            }
            return errors.Count > 0 ? string.Join("; ", errors) : null;
        }
        catch
        {
            // Any parse or shape error, such as a root that is not an array or a missing property,
            // yields null so the generic message is used.
            return null;
        }
    }
}
