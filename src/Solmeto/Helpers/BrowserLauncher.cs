using System.Diagnostics;

using ManagedCommon;

namespace Solmeto.Helpers
{
    /// <summary>
    /// Launches a URL in the default browser (with UseShellExecute), logging
    /// any failure rather than crashing.
    /// </summary>
    internal static class BrowserLauncher
    {
        public static void Open(string url, string context)
        {
            try
            {
                // UseShellExecute makes the shell open the URL with the default browser instead of
                // treating it as an executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.LogError("BrowserLauncher: failed to open " + context, ex);
            }
        }
    }
}
