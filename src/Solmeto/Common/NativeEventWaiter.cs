using System.Windows.Threading;
using ManagedCommon;

namespace Common.UI
{
    /// <summary>
    /// Runs a callback on the UI thread each time a named system event is signalled.
    /// </summary>
    public static class NativeEventWaiter
    {
        /// <summary>
        /// Starts a background thread that waits on <paramref name="eventName"/> (created when
        /// absent) and invokes <paramref name="callback"/> on <paramref name="dispatcher"/> for
        /// each signal, until <paramref name="cancel"/> is cancelled.
        /// </summary>
        public static void WaitForEventLoop(string eventName, Action callback, Dispatcher dispatcher, CancellationToken cancel)
        {
            var thread = new Thread(() =>
            {
                try
                {
                    using var eventHandle = new EventWaitHandle(false, EventResetMode.AutoReset, eventName);
                    var handles = new[] { eventHandle, cancel.WaitHandle };
                    while (WaitHandle.WaitAny(handles) == 0)
                    {
                        dispatcher.BeginInvoke(callback);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Waiting on event {eventName} failed.", ex);
                }
            })
            {
                IsBackground = true,
                Name = eventName,
            };
            thread.Start();
        }
    }
}
