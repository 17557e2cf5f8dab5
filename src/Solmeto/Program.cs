/*
 * Starts the WPF application on an STA thread; any exception thrown while building, initializing
 * or running it is reported in an error box, and a failure of that box itself is discarded.
 */
using System;
using System.Windows;

namespace Solmeto;

internal static class Program
{
    [STAThread]
    public static void Main()
    {
        try
        {
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
        catch (Exception ex)
        {
            try
            {
                MessageBox.Show(
                    $"Glean failed to start.\n\nError: {ex.GetType().Name}: {ex.Message}",
                    "Glean — Startup Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch
            {
            }
        }
    }
}
