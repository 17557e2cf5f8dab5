/*
 * Three-step onboarding guide that shows one panel per step, with Back hidden on the first step
 * and Next relabelled as Finish on the last. Finishing, Skip, Escape and any other close all
 * record in the module settings that the guide has been shown. A flag ensures that write happens
 * only once per window, since MarkAndClose and OnClosed both trigger it.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Solmeto.UI.Onboarding
{
    public partial class OnboardingGuideWindow : Window
    {
        /// <summary>
        /// Zero-based step index, kept between 0 and TotalSteps - 1 by Next and Back.
        /// </summary>
        private int _step;
        private const int TotalSteps = 3;
        private bool _marked;

        public OnboardingGuideWindow()
        {
            InitializeComponent();
            Wpf.Ui.Appearance.SystemThemeWatcher.Watch(
                this,
                Wpf.Ui.Controls.WindowBackdropType.None,
                true);
            UpdateStep();
        }

        private void UpdateStep()
        {
            // The indicator is one-based, so step 0 displays as 1 of 3.
            StepIndicator.Text = string.Format(Properties.Resources.Guide_StepIndicator, _step + 1, TotalSteps);
            Step1Panel.Visibility = _step == 0 ? Visibility.Visible : Visibility.Collapsed;
            Step2Panel.Visibility = _step == 1 ? Visibility.Visible : Visibility.Collapsed;
            Step3Panel.Visibility = _step == 2 ? Visibility.Visible : Visibility.Collapsed;
            BackButton.Visibility = _step > 0 ? Visibility.Visible : Visibility.Collapsed;
            NextButton.Content = _step == TotalSteps - 1 ? Properties.Resources.Guide_BtnFinish : Properties.Resources.Guide_BtnNext;
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            // On the last step Next acts as Finish and closes the guide instead of advancing.
            if (_step < TotalSteps - 1)
            {
                _step++;
                UpdateStep();
            }
            else
            {
                MarkAndClose();
            }
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (_step > 0)
            {
                _step--;
                UpdateStep();
            }
        }

        private void Skip_Click(object sender, RoutedEventArgs e)
        {
            MarkAndClose();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                MarkAndClose();
        }

        /// <summary>
        /// Covers closing via the title bar, so the guide counts as shown however it ends.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            MarkGuideShown();
            base.OnClosed(e);
        }

        private void MarkAndClose()
        {
            MarkGuideShown();
            Close();
        }

        private void MarkGuideShown()
        {
            // The flag is set before the save, so a failed save is not retried when OnClosed runs
            // after MarkAndClose.
            if (_marked) return;
            _marked = true;

            try
            {
                var settingsUtils = Microsoft.PowerToys.Settings.UI.Library.SettingsUtils.Default;
                // Loads existing settings or defaults, so other properties survive the save. A
                // failure is only logged and the window still closes.
                var settings = settingsUtils.GetSettingsOrDefault<Microsoft.PowerToys.Settings.UI.Library.SolmetoSettings>(nameof(Solmeto));
                settings.Properties.OnboardingGuideShown = true;
                settings.Save(settingsUtils);
            }
            catch (Exception ex)
            {
                ManagedCommon.Logger.LogError("OnboardingGuideWindow: failed to persist OnboardingGuideShown", ex);
            }
        }
    }
}
