using System.ComponentModel;
using System.Runtime.CompilerServices;
using Solmeto.Services.LanguagePacks;

namespace Solmeto.Settings
{
    /// <summary>
    /// One row of the language-pack pane; raises PropertyChanged so the pane's bindings and
    /// triggers follow install progress.
    /// </summary>
    internal sealed class LanguagePackRow : INotifyPropertyChanged
    {
        private bool _isInstalled;
        private bool _isBusy;
        private int _percent;
        private bool _isUninstalling;

        public LanguagePackRow(OcrLanguagePack pack, bool installed)
        {
            Tag = pack.Tag;
            DisplayName = pack.DisplayName;
            // The constructor sets the field directly, so it raises no PropertyChanged.
            _isInstalled = installed;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Tag { get; }

        public string DisplayName { get; }

        public bool IsInstalled
        {
            get => _isInstalled;
            set => Set(ref _isInstalled, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            set => Set(ref _isBusy, value);
        }

        public int Percent
        {
            get => _percent;
            set => Set(ref _percent, value);
        }

        public bool IsUninstalling
        {
            get => _isUninstalling;
            set => Set(ref _isUninstalling, value);
        }

        /// <summary>
        /// Raises PropertyChanged only when the value differs, so a repeated progress report with
        /// the same percent triggers no update. The name comes from the calling member, so call
        /// this only from a property setter.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
