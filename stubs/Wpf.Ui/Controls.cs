// Stand-in for the Wpf.Ui control library (not served by the package registry): the controls the
// app's XAML names, built on the plain WPF controls.
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls
{
    /// <summary>The backdrop a window asks for; the stand-in draws none of them.</summary>
    public enum WindowBackdropType
    {
        None,
        Mica,
    }

    /// <summary>The look of a <see cref="Button"/>.</summary>
    public enum ControlAppearance
    {
        Secondary,
        Primary,
    }

    /// <summary>A progress indicator; indeterminate by default, as the app uses it.</summary>
    public class ProgressRing : System.Windows.Controls.ProgressBar
    {
        public ProgressRing()
        {
            IsIndeterminate = true;
        }
    }

    /// <summary>A checkable switch (IsChecked, Content, Checked/Unchecked).</summary>
    public class ToggleSwitch : System.Windows.Controls.CheckBox
    {
    }

    /// <summary>A button with an <see cref="Appearance"/>; Primary takes the accent colour.</summary>
    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
            nameof(Appearance),
            typeof(ControlAppearance),
            typeof(Button),
            new PropertyMetadata(ControlAppearance.Secondary, OnAppearanceChanged));

        public ControlAppearance Appearance
        {
            get => (ControlAppearance)GetValue(AppearanceProperty);
            set => SetValue(AppearanceProperty, value);
        }

        private static void OnAppearanceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is Button button && (ControlAppearance)e.NewValue == ControlAppearance.Primary)
            {
                button.SetResourceReference(BackgroundProperty, SystemColors.HighlightBrushKey);
                button.SetResourceReference(ForegroundProperty, SystemColors.HighlightTextBrushKey);
            }
        }
    }
}
