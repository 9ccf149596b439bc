using System.Windows;
using System.Windows.Input;

namespace ScamEscape.Tray.Windows;

/// <summary>Asks for the PIN before disarm, quit, or allowlist changes.</summary>
public partial class PinWindow : Window
{
    public string? AcceptedPin { get; private set; }
    private readonly Func<string, Task<string?>> _check;

    public PinWindow(string prompt, Func<string, Task<string?>> check, string heading = "Family PIN", bool showWarning = true, bool visibleToRemoteHelper = false)
    {
        InitializeComponent();
        Native.CaptureShield.Protect(this, visibleToRemoteHelper);
        Title = $"ScamEscape — {heading}";
        HeadingText.Text = heading;
        Warning.Visibility = showWarning ? Visibility.Visible : Visibility.Collapsed;
        Prompt.Text = prompt;
        _check = check;
    }

    public static string? Ask(string prompt, Func<string, Task<string?>> check, string heading = "Family PIN", bool showWarning = true, bool visibleToRemoteHelper = false)
    {
        var w = new PinWindow(prompt, check, heading, showWarning, visibleToRemoteHelper);
        w.ShowDialog();
        return w.AcceptedPin;
    }

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Enter can call this while a check is still running, so this guard stops a second check
        // from starting.
        if (!OkButton.IsEnabled) return;
        OkButton.IsEnabled = false;
        // The PIN is read once, before the await: the box can still be typed in while the check
        // runs, and only the PIN that was checked may be handed back.
        var pin = Pin.Password;
        var error = await _check(pin);
        OkButton.IsEnabled = true;
        if (error is null)
        {
            AcceptedPin = pin;
            Close();
        }
        else
        {
            Error.Text = error;
            Error.Visibility = Visibility.Visible;
            // After a failed check the box is cleared and focused, ready for a fresh try.
            Pin.Clear();
            Pin.Focus();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void Pin_PreviewTextInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(char.IsAsciiDigit);

    private void Pin_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Ok_Click(sender, e);
    }
}
