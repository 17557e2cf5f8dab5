using System.Diagnostics;

namespace ManagedCommon
{
    /// <summary>
    /// Ties the app's lifetime to the runner process that launched it.
    /// </summary>
    public static class RunnerHelper
    {
        /// <summary>
        /// On a background thread, waits for the runner process to exit and then runs
        /// <paramref name="act"/>. A pid with no process runs it at once.
        /// </summary>
        public static void WaitForPowerToysRunner(int runnerPid, Action act, string callerName)
        {
            var thread = new Thread(() =>
            {
                try
                {
                    using var runner = Process.GetProcessById(runnerPid);
                    runner.WaitForExit();
                }
                catch (ArgumentException)
                {
                    Logger.LogError($"Runner process {runnerPid} not found; acting as if it exited.", null, callerName);
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Waiting for runner process {runnerPid} failed.", ex, callerName);
                }

                act();
            })
            {
                IsBackground = true,
                Name = "RunnerWait",
            };
            thread.Start();
        }
    }
}
