namespace Solmeto.Helpers
{
    /// <summary>
    /// Represents a class that invokes an action after a specified time interval has passed.
    /// </summary>
    public interface IThrottledActionInvoker
    {
        /// <summary>
        /// The action runs once the given number of milliseconds has passed.
        /// </summary>
        void ScheduleAction(Action action, int milliseconds);
    }
}
