namespace Solmeto.Settings
{
    /// <summary>
    /// One user setting. The same instance is kept across reloads, so a holder sees new values.
    /// </summary>
    public sealed class SettingItem<T>
    {
        public SettingItem(T value)
        {
            Value = value;
        }

        public T Value { get; set; }
    }
}
