using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ScamEscape.Tray.Windows;

/// <summary>A small topmost "please wait" window, so a slow request doesn't sit there unexplained.</summary>
public sealed class BusyWindow : Window
{
    private BusyWindow(string message)
    {
        Title = "ScamEscape";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.ToolWindow;
        Topmost = true;
        Background = (Brush)FindResource("Paper");
        Native.CaptureShield.Protect(this);
        Content = new TextBlock
        {
            Text = message,
            FontSize = 20,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(32, 28, 32, 28),
            Foreground = (Brush)FindResource("Ink"),
        };
    }

    /// <summary>Shows the message while the work runs, and returns the work's result.</summary>
    public static async Task<T> While<T>(string message, Func<Task<T>> work)
    {
        var window = new BusyWindow(message);
        window.Show();
        try
        {
            return await work();
        }
        finally
        {
            window.Close();
        }
    }
}
