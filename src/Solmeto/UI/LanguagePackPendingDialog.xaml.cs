using System.Collections.Generic;
using System.Windows;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace Solmeto.UI
{
    /// <summary>
    /// Lists language packs that are not yet installed and lets the user
    /// install them now or skip.
    /// </summary>
    public partial class LanguagePackPendingDialog : Window
    {
        /// <summary>
        /// The names are shown as given, in order; an empty list shows only the heading and
        /// buttons.
        /// </summary>
        public LanguagePackPendingDialog(IReadOnlyList<string> packNames)
        {
            InitializeComponent();
            SystemThemeWatcher.Watch(this, WindowBackdropType.None, true);
            PackList.ItemsSource = packNames;
        }

        /// <summary>
        /// Setting DialogResult closes a modally shown dialog; ShowDialog returns true for install
        /// and false for later.
        /// </summary>
        private void InstallNow_Click(object sender, RoutedEventArgs e) => DialogResult = true;

        private void Skip_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
