/*
 * Loads the service status once the window is shown and rebuilds the fields, the alert contacts
 * and the trusted tools from it. Each button builds an IpcRequest carrying _pin and goes through
 * Run. Run disables the window during the call, shows the outcome, and on success refills
 * everything from a fresh status and raises Changed. A saved PIN replaces _pin only after the
 * service accepts it. The test alert goes around Run, so it neither refreshes nor raises Changed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ScamEscape.Core.Catalog;
using ScamEscape.Core.Detection;
using ScamEscape.Core.Ipc;
using ScamEscape.Tray.Services;

namespace ScamEscape.Tray.Windows;

/// <summary>
/// The family's settings. Every request carries the PIN the window was opened with (null before
/// the first PIN is set); after each change the window shows the service's fresh status and
/// raises Changed.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly RemoteToolCatalog _catalog;
    /// <summary>
    /// Not readonly: SavePin_Click swaps in the new PIN after success, so later requests use it.
    /// </summary>
    private string? _pin;

    public event Action? Changed;

    public SettingsWindow(string? pin, RemoteToolCatalog catalog)
    {
        InitializeComponent();
        Native.CaptureShield.Protect(this);
        _pin = pin;
        _catalog = catalog;
        // Status is fetched after the window loads; a null status shows the error line and leaves
        // the fields as declared.
        Loaded += async (_, _) => Fill(await ServiceLink.RefreshAsync());
    }

    private void Fill(StatusData? status)
    {
        if (status is null)
        {
            Show("ScamEscape’s service isn’t running. Restart the computer, then try again.", ok: false);
            return;
        }

        // The activation panel shows only until the status reports ScamEscape activated.
        ActivatePanel.Visibility = status.Activated ? Visibility.Collapsed : Visibility.Visible;
        PinHint.Text = status.PinSet
            ? "Type a new PIN to change it."
            : "Choose a PIN of 4 to 12 digits. Keep it in the family: never tell it to anyone who phones.";
        HelperName.Text = status.HelperName;
        HelperPhone.Text = status.HelperPhone;
        Nickname.Text = status.PcNickname;
        CutInternet.IsChecked = status.CutInternetOnEscape;
        AlternateKey.Text = status.AlternateHotkey;
        AlertsOn.IsChecked = status.AlertsEnabled;
        RelayUrl.Text = status.RelayUrl;

        // Both lists are cleared first because Fill runs again after every successful change;
        // without this, rows would pile up.
        ContactList.Children.Clear();
        if (status.Contacts.Count == 0)
            ContactList.Children.Add(new TextBlock { Text = "Nobody yet.", Foreground = (Brush)FindResource("Muted") });
        foreach (var contact in status.Contacts)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            row.Children.Add(new TextBlock
            {
                Text = $"{contact.Name} — {contact.Address}" + (contact.Verified ? "  ✓ confirmed" : "  — waiting for the code"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
            });
            if (!contact.Verified)
            {
                // The code box is read when the button is clicked, so the handler sends whatever
                // was typed by then.
                var code = new TextBox { Width = 140, Margin = new Thickness(0, 0, 8, 0) };
                row.Children.Add(code);
                row.Children.Add(Button("Confirm code", async () => await Run(
                    new IpcRequest { Cmd = IpcCommands.VerifyContact, Pin = _pin, ContactId = contact.Id, Code = code.Text },
                    contact.Name + " will get the family alerts.")));
            }
            row.Children.Add(Button("Remove", async () => await Run(
                new IpcRequest { Cmd = IpcCommands.RemoveContact, Pin = _pin, ContactId = contact.Id },
                contact.Name + " won’t get alerts any more.")));
            ContactList.Children.Add(row);
        }

        TrustedList.Children.Clear();
        if (status.TrustedTools.Count == 0)
            TrustedList.Children.Add(new TextBlock
            {
                Text = "None. Mark a program as yours in “Check this computer”, or from the warning bar.",
                Foreground = (Brush)FindResource("Muted"),
            });
        foreach (var trusted in status.TrustedTools)
        {
            // Catalog name first, then "Remote Desktop" for the RDP id, else the raw id; an id
            // unknown to the catalog shows as itself.
            string name = _catalog.GetById(trusted.ToolId)?.Name ?? (trusted.ToolId == RemoteSessionAssessor.RdpToolId ? "Remote Desktop" : trusted.ToolId);
            var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            // A timed trust shows its local end time, as "— until 3:45 PM"; a null Until reads "—
            // always".
            row.Children.Add(new TextBlock
            {
                Text = name + (trusted.Until is { } until ? $" — until {until.ToLocalTime():h:mm tt}" : " — always"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
            });
            row.Children.Add(Button("Stop trusting", async () => await Run(
                new IpcRequest { Cmd = IpcCommands.UntrustTool, Pin = _pin, ToolId = trusted.ToolId },
                name + " isn’t trusted any more.")));
            // Offered only for trusted tools the status lists as disabled; this request waits up
            // to 60 seconds instead of the default timeout.
            if (status.DisabledToolIds.Contains(trusted.ToolId))
                row.Children.Add(Button("Turn it back on", async () => await Run(
                    new IpcRequest { Cmd = IpcCommands.RestoreTrustedTools, Pin = _pin, ToolId = trusted.ToolId },
                    name + " can be used to help again.", TimeSpan.FromSeconds(60))));
            TrustedList.Children.Add(row);
        }
    }

    private static Button Button(string label, Action click)
    {
        var button = new Button { Content = label, Margin = new Thickness(0, 0, 8, 0) };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Sends one change, shows its outcome, and on success refreshes and raises Changed.</summary>
    private async Task<IpcResponse> Run(IpcRequest request, string done, TimeSpan? timeout = null)
    {
        // Disabling the window blocks a second click from sending the same change while one is
        // pending.
        IsEnabled = false;
        var response = await ServiceLink.Send(request, timeout);
        IsEnabled = true;
        Show(response.Ok ? done : response.Error ?? "Something went wrong.", response.Ok);
        if (response.Ok)
        {
            // Fill rebuilds every row, so the buttons built before this call are replaced.
            Fill(await ServiceLink.RefreshAsync());
            Changed?.Invoke();
        }
        // Returned so callers such as SavePin_Click and AddContact_Click can act on success.
        return response;
    }

    private void Show(string text, bool ok)
    {
        Result.Text = text;
        Result.Foreground = (Brush)FindResource(ok ? "Safe" : "Danger");
    }

    private async void SavePin_Click(object sender, RoutedEventArgs e)
    {
        string newPin = NewPin.Password;
        // The request carries the current PIN as Pin and the typed one as NewPin.
        var response = await Run(new IpcRequest { Cmd = IpcCommands.SetPin, Pin = _pin, NewPin = newPin }, "The family PIN is saved.");
        // Later requests need the new PIN.
        if (response.Ok) _pin = newPin;
        // Cleared whether or not the save worked, so the typed PIN never stays in the box.
        NewPin.Clear();
    }

    /// <summary>
    /// Only the relay address and alternate key are trimmed; the checkboxes pass their nullable
    /// IsChecked as is.
    /// </summary>
    private async void SaveSettings_Click(object sender, RoutedEventArgs e) =>
        await Run(new IpcRequest
        {
            Cmd = IpcCommands.SaveSettings,
            Pin = _pin,
            Settings = new SettingsUpdate(Nickname.Text, CutInternet.IsChecked, AlertsOn.IsChecked,
                RelayUrl.Text.Trim(), AlternateKey.Text.Trim(), HelperName.Text, HelperPhone.Text),
        }, "Settings saved.");

    private async void AddContact_Click(object sender, RoutedEventArgs e)
    {
        string address = ContactAddress.Text.Trim();
        var response = await Run(new IpcRequest
        {
            Cmd = IpcCommands.AddContact,
            Pin = _pin,
            Name = ContactName.Text,
            Kind = address.Contains('@') ? "email" : "sms",
            Address = address,
        }, $"A code was sent to {address}. Type it next to their name.");
        // Fields are kept on failure so the family can correct a rejected entry.
        if (response.Ok)
        {
            ContactName.Clear();
            ContactAddress.Clear();
        }
    }

    private async void TestAlert_Click(object sender, RoutedEventArgs e)
    {
        // Sent directly: the window stays enabled, nothing is refreshed and Changed isn't raised.
        var response = await ServiceLink.Send(new IpcRequest { Cmd = IpcCommands.SendAlert, Pin = _pin, AlertType = Core.Alerts.AlertType.Test });
        Show(response.Ok
            ? "Test alert sent. Your family should get it within a minute."
            : "The test alert wasn’t sent: " + response.Error + ". Check that a contact is confirmed and ScamEscape is activated.", response.Ok);
    }

    /// <summary>
    /// On success the refresh hides the activation panel once the service reports it activated.
    /// </summary>
    private async void Activate_Click(object sender, RoutedEventArgs e) =>
        await Run(new IpcRequest { Cmd = IpcCommands.Activate, Pin = _pin },
            "ScamEscape is switched on. It now hides itself from remote-control programs.");

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
