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
        private DispatcherTimer? _timer;
        private Action? _action;

        public void ScheduleAction(Action action, int milliseconds)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                _action = action;
                _timer ??= CreateTimer();
                _timer.Stop();
                _timer.Interval = TimeSpan.FromMilliseconds(milliseconds);
                _timer.Start();
            });
        }

        private DispatcherTimer CreateTimer()
        {
            var timer = new DispatcherTimer();
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                _action?.Invoke();
            };
            return timer;
        }
    }
}
