/*
 * Code-behind for a change-password dialog with three fields, each backed by a masked box and a
 * plain-text box that a toggle swaps between. The toggle handlers copy the value across on each
 * swap, and the new-password handlers mirror every edit so both of its boxes always agree and feed
 * a four-step strength bar. Submitting validates locally, then calls the application's auth
 * service with the spinner shown, closing with a true result on success. Every exit path through
 * the buttons or Escape wipes all six boxes first.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Solmeto.UI.Auth
{
    public partial class ChangePasswordDialog : Window
    {
        /// <summary>
        /// True while the field shows its plain-text box; each toggle flips it and copies the value
        /// into whichever box becomes visible.
        /// </summary>
        private bool _currentVisible;
        private bool _newVisible;
        private bool _confirmVisible;

        public ChangePasswordDialog()
        {
            InitializeComponent();
            Wpf.Ui.Appearance.SystemThemeWatcher.Watch(
                this,
                Wpf.Ui.Controls.WindowBackdropType.None,
                true);
        }

        private void ToggleCurrent_Click(object sender, RoutedEventArgs e)
        {
            // Copying before swapping visibility keeps edits made in the outgoing box, e.g. text
            // typed while revealed is written back to the PasswordBox when hiding.
            _currentVisible = !_currentVisible;
            if (_currentVisible)
                CurrentPasswordVisible.Text = CurrentPassword.Password;
            else
                CurrentPassword.Password = CurrentPasswordVisible.Text;
            CurrentPassword.Visibility = _currentVisible ? Visibility.Collapsed : Visibility.Visible;
            CurrentPasswordVisible.Visibility = _currentVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ToggleNew_Click(object sender, RoutedEventArgs e)
        {
            _newVisible = !_newVisible;
            if (_newVisible)
                NewPasswordVisible.Text = NewPassword.Password;
            else
                NewPassword.Password = NewPasswordVisible.Text;
            NewPassword.Visibility = _newVisible ? Visibility.Collapsed : Visibility.Visible;
            NewPasswordVisible.Visibility = _newVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ToggleConfirm_Click(object sender, RoutedEventArgs e)
        {
            _confirmVisible = !_confirmVisible;
            if (_confirmVisible)
                ConfirmPasswordVisible.Text = ConfirmPassword.Password;
            else
                ConfirmPassword.Password = ConfirmPasswordVisible.Text;
            ConfirmPassword.Visibility = _confirmVisible ? Visibility.Collapsed : Visibility.Visible;
            ConfirmPasswordVisible.Visibility = _confirmVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void NewPassword_Changed(object sender, RoutedEventArgs e)
        {
            // Only mirrors while masked; when revealed, the plain box is the source, and the flag
            // stops the two handlers from copying back into each other.
            if (!_newVisible)
                NewPasswordVisible.Text = NewPassword.Password;
            UpdateStrengthBar(NewPassword.Password);
        }

        private void NewPasswordVisible_Changed(object sender, RoutedEventArgs e)
        {
            // Edits in the revealed box are pushed into the PasswordBox, which the submit handler
            // reads unconditionally.
            if (_newVisible)
            {
                NewPassword.Password = NewPasswordVisible.Text;
                UpdateStrengthBar(NewPasswordVisible.Text);
            }
        }

        private async void ChangeButton_Click(object sender, RoutedEventArgs e)
        {
            // Reads the box each field shows; the new-password handlers keep its PasswordBox in
            // sync with the plain box.
            string currentPassword = _currentVisible ? CurrentPasswordVisible.Text : CurrentPassword.Password;
            string newPassword = NewPassword.Password;
            string confirmPassword = _confirmVisible ? ConfirmPasswordVisible.Text : ConfirmPassword.Password;

            // An empty confirm field is not caught here but fails the match check below.
            if (string.IsNullOrEmpty(currentPassword) || string.IsNullOrEmpty(newPassword))
            {
                ShowError("Please fill in all fields.");
                return;
            }

            if (newPassword != confirmPassword)
            {
                ShowError("New passwords do not match.");
                return;
            }

            // Same four rules the strength bar scores; e.g. "abcdefg1" fails for lacking an
            // uppercase letter.
            if (newPassword.Length < 8
                || !newPassword.Any(char.IsUpper)
                || !newPassword.Any(char.IsLower)
                || !newPassword.Any(char.IsDigit))
            {
                ShowError("New password must be at least 8 characters with an uppercase letter, lowercase letter, and digit.");
                return;
            }

            // Disables the button for the duration of the request so it cannot be submitted twice.
            SetLoading(true);
            ErrorText.Visibility = Visibility.Collapsed;

            try
            {
                var auth = ((App)Application.Current).AuthService;
                var success = await auth.ChangePasswordAsync(currentPassword, newPassword, System.Threading.CancellationToken.None);
                // A false result is treated as a wrong current password; exceptions get a generic
                // message instead.
                if (success)
                {
                    ClearAll();
                    DialogResult = true;
                    Close();
                }
                else
                {
                    ShowError("Current password is incorrect.");
                }
            }
            catch (Exception ex)
            {
                ManagedCommon.Logger.LogError("ChangePasswordDialog: error", ex);
                ShowError("An unexpected error occurred. Please try again.");
            }
            finally
            {
                // Runs even after a successful Close.
                SetLoading(false);
            }
        }

        /// <summary>
        /// Clearing before closing leaves no password text in any box.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            ClearAll();
            Close();
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // PreviewKeyDown sees Escape before the focused child control can handle it.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                ClearAll();
                Close();
            }
        }

        private void ShowError(string msg)
        {
            ErrorText.Text = msg;
            ErrorText.Visibility = Visibility.Visible;
        }

        private void SetLoading(bool loading)
        {
            Spinner.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            ChangeButton.IsEnabled = !loading;
        }

        /// <summary>
        /// Counts how many of the four rules hold and maps 0 to 4 onto colour and fill ratio. For
        /// "Abc12": too short, but upper, lower and digit are present, so 3 gives YellowGreen at
        /// 75% width.
        /// </summary>
        private void UpdateStrengthBar(string password)
        {
            var conditions = new[]
            {
                password.Length >= 8,
                password.Any(char.IsUpper),
                password.Any(char.IsLower),
                password.Any(char.IsDigit),
            };
            var met = conditions.Count(x => x);

            var (color, widthRatio) = met switch
            {
                0 => (Colors.Transparent, 0.0),
                1 => (Colors.OrangeRed, 0.25),
                2 => (Colors.Orange, 0.50),
                3 => (Colors.YellowGreen, 0.75),
                _ => (Colors.Green, 1.0),
            };

            StrengthColor.Color = color;
            // Before layout, ActualWidth is 0, so the fill stays at 0 rather than a ratio of
            // nothing.
            StrengthFill.Width = StrengthContainer.ActualWidth > 0 ? StrengthContainer.ActualWidth * widthRatio : 0;
        }

        private void ClearAll()
        {
            CurrentPassword.Clear();
            CurrentPasswordVisible.Text = string.Empty;
            NewPassword.Clear();
            NewPasswordVisible.Text = string.Empty;
            ConfirmPassword.Clear();
            ConfirmPasswordVisible.Text = string.Empty;
        }
    }
}
