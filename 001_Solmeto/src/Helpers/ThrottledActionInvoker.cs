using System.Windows;
using System.Windows.Threading;

namespace Solmeto.Helpers
{
    /// <summary>
    /// Runs the scheduled action on the UI thread once the delay has passed; a new schedule
    /// restarts the delay, so a burst of requests runs the action once.
    /// </summary>
    public sealed class ThrottledActionInvoker : IThrottledActionInvoker
    {
        private readonly object _lock = new();
        private DispatcherTimer? _timer;
        private Action? _action;

        public void ScheduleAction(Action action, int milliseconds)
        {
            lock (_lock)
            {
                _action = action;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _timer ??= CreateTimer();
                    _timer.Stop();
                    _timer.Interval = TimeSpan.FromMilliseconds(milliseconds);
                    _timer.Start();
                });
            }
        }

        private DispatcherTimer CreateTimer()
        {
            var timer = new DispatcherTimer();
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                Action? action;
                lock (_lock)
                {
                    action = _action;
                }

                action?.Invoke();
            };
            return timer;
        }
    }
}
