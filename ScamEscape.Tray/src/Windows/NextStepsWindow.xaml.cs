using System.Windows;
using System.Windows.Media;
using ScamEscape.Core.Catalog;
using ScamEscape.Tray.Services;

namespace ScamEscape.Tray.Windows;

/// <summary>
/// After an escape it tells the user what just happened and what to do next,
/// and offers to turn the internet back on once they have hung up.
/// </summary>
public partial class NextStepsWindow : Window
{
    /// <summary>
    /// Only one next-steps window is kept, and it is cleared when that window closes.
    /// </summary>
    private static NextStepsWindow? _open;

    private NextStepsWindow()
    {
        InitializeComponent();
        Native.CaptureShield.Protect(this, visibleToRemoteHelper: false);
        Closed += (_, _) => _open = null;
    }

    public static void ShowSteps(string? summary, bool networkOff)
    {
        // Reuses the open window, so a second escape updates the page already showing instead of
        // stacking a new one.
        var window = _open ?? new NextStepsWindow();
        _open = window;

        // A null summary means there was no escape, so the page shows general guidance in calm
        // colours. An escape's summary gets the heading and colours the page starts with, so a
        // reused guidance page does not keep its calm ones.
        if (summary is null)
        {
            window.Heading.Text = "If you think you’re being scammed";
            window.Heading.Foreground = (Brush)window.FindResource("Ink");
            window.Stripe.Background = (Brush)window.FindResource("Calm");
            window.Summary.Text = "Press Ctrl + Alt + E at any time. ScamEscape closes your web browsers, cuts off anyone controlling your computer, and turns the internet off.";
        }
        else
        {
            window.Heading.Text = "You’re safe now";
            window.Heading.Foreground = (Brush)window.FindResource("Safe");
            window.Stripe.Background = (Brush)window.FindResource("Safe");
            window.Summary.Text = summary;
        }

        // The button is shown only while the internet is off.
        window.NetworkButton.Visibility = networkOff ? Visibility.Visible : Visibility.Collapsed;
        var afterEscape = summary != null;
        // Fills the panel right away from the cached status, which may be null, before the refresh
        // finishes.
        window.ShowCallPanel(ServiceLink.Status, afterEscape);
        window.Show();
        window.Activate();

        // Fetch the helper's details and refresh the panel once they arrive.
        _ = window.RefreshCallPanelAsync(afterEscape);
    }

    /// <summary>Fill in the "call your family" panel from the family's settings.</summary>
    private void ShowCallPanel(Core.Ipc.StatusData? status, bool afterEscape)
    {
        var (title, body) = Core.Settings.HelpContact.CallText(status?.HelperName, status?.HelperPhone, afterEscape);
        CallTitle.Text = title;
        CallBody.Text = body;
    }

    private async Task RefreshCallPanelAsync(bool afterEscape)
    {
        var status = await ServiceLink.RefreshAsync();
        // A failed refresh returns null and leaves the panel as it was.
        if (status is not null) ShowCallPanel(status, afterEscape);
    }

    public static void WhenClosed(Action action)
    {
        // Runs at once when no window is open. Otherwise it runs after the current window closes.
        if (_open is null) { action(); return; }
        _open.Closed += (_, _) => action();
    }

    private async void Network_Click(object sender, RoutedEventArgs e)
    {
        var answer = MessageWindow.Ask(
            "Turn the internet back on?",
            "Only do this after you’ve hung up the phone with the person who contacted you.",
            Tone.Caution,
            ("yes", "I’ve hung up — turn it on", true),
            ("no", "Not yet", false));

        // Closing the question with no choice counts as "no".
        if (answer != "yes") return;

        // Disabling the button stops a second request from starting while the first is in
        // progress.
        NetworkButton.IsEnabled = false;
        var result = await ServiceLink.NetworkOn();
        NetworkButton.IsEnabled = true;

        if (result.Ok)
        {
            NetworkButton.Visibility = Visibility.Collapsed;
            MessageWindow.Tell("Internet is back on", "It can take a few seconds for Wi-Fi to reconnect.", Tone.Safe);
        }
        else
        {
            MessageWindow.Tell("Couldn’t turn the internet on", $"Restart the computer, or ask a family member to help. ({result.Error})", Tone.Caution);
        }
    }

    private void Check_Click(object sender, RoutedEventArgs e)
        => RemoteCheckWindow.Open(RemoteToolCatalog.LoadEmbedded());

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new System.Windows.Controls.PrintDialog();
        if (dialog.ShowDialog() == true)
            dialog.PrintVisual(Page, "ScamEscape — what to do now");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
