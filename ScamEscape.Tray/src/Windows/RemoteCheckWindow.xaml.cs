using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ScamEscape.Core.Catalog;
using ScamEscape.Core.Detection;
using ScamEscape.Core.Inventory;
using ScamEscape.Core.Ipc;
using ScamEscape.Tray.Native;
using ScamEscape.Tray.Services;

namespace ScamEscape.Tray.Windows;

/// <summary>
/// "Check my computer" — a one-at-a-time look for the remote-access programs scammers say
/// you need. Nothing in here runs quietly behind the window: you ask for the check, you see
/// the results, and you decide.
/// </summary>
public partial class RemoteCheckWindow : Window
{
    private static RemoteCheckWindow? _open;

    private readonly RemoteToolInventory _inventory;
    private IReadOnlyList<ToolReport> _reports = System.Array.Empty<ToolReport>();

    private RemoteCheckWindow(RemoteToolCatalog catalog)
    {
        InitializeComponent();
        CaptureShield.Protect(this);
        _inventory = new RemoteToolInventory(catalog);
        // The scan starts once the window has loaded, so the heading and intro are visible before
        // the work begins.
        Loaded += async (_, _) => await RunAsync();
        // Clearing the static on close makes the next Open build a fresh window, because a closed
        // WPF window cannot be shown again.
        Closed += (_, _) => _open = null;
    }

    /// <summary>
    /// Opens the check window, bringing an already-open one forward instead of stacking a
    /// second copy on top of it.
    /// </summary>
    public static void Open(RemoteToolCatalog catalog)
    {
        // Reuses the open window. Its Loaded handler has already fired, so bringing it forward
        // does not start another check.
        _open ??= new RemoteCheckWindow(catalog);
        _open.Show();
        _open.Activate();
    }

    /// <summary>
    /// Runs <paramref name="action"/> only once the check window (if any) is closed, so a
    /// follow-up message doesn't sit behind it.
    /// </summary>
    public static void WhenClosed(System.Action action)
    {
        if (_open == null) { action(); return; }
        // The action runs once, when this window closes. If no window is open, it runs immediately
        // instead.
        _open.Closed += (_, _) => action();
    }

    private async Task RunAsync()
    {
        Heading.Text = "Checking this computer…";
        Heading.Foreground = (Brush)FindResource("Ink");
        Stripe.Background = (Brush)FindResource("Calm");
        Intro.Text = "Looking for programs that let someone see or control this computer from somewhere else. This takes a few seconds.";
        Results.Children.Clear();
        // Disabling Check again and hiding the action buttons during a scan stops a second scan
        // overlapping this one. It also stops the buttons acting on the previous results.
        AgainButton.IsEnabled = false;
        TurnOffButton.Visibility = FilesButton.Visibility = AppsButton.Visibility = Visibility.Collapsed;

        IReadOnlyList<ToolReport> reports;
        try
        {
            // Off the UI thread, because it can take a moment.
            reports = await Task.Run(_inventory.ScanThisComputer);
        }
        catch (System.Exception e)
        {
            Log.Error("Remote-tool check failed", e);
            // Emptied so Show the files cannot open files from an earlier, successful scan.
            _reports = System.Array.Empty<ToolReport>();
            Heading.Text = "The check couldn’t finish";
            Intro.Text = "Please try again, or ask someone you trust to look at this computer.";
            AgainButton.IsEnabled = true;
            return;
        }

        // Kept for Files_Click, which reads the last completed scan rather than rescanning.
        _reports = reports;
        Log.Info($"Remote-tool check: {reports.Count} program(s) found");
        Show(reports);
        AgainButton.IsEnabled = true;
    }

    private void Show(IReadOnlyList<ToolReport> reports)
    {
        // Families that chose the "ours" option keep seeing their programs here — they chose
        // that themselves, in ScamEscape's guarded settings — but the check no longer warns.
        HashSet<string> trusted = ServiceLink.TrustedToolIds();

        if (reports.Count == 0)
        {
            Stripe.Background = (Brush)FindResource("Safe");
            Heading.Foreground = (Brush)FindResource("Safe");
            Heading.Text = "No common remote-control programs found";
            Intro.Text = "ScamEscape didn’t find any of the remote-control programs scammers usually use on this computer.";
            return;
        }

        // Windows installs these remote-assistance programs itself, and common apps and
        // workplace software reuse VNC or Chrome Remote Desktop as a transport. One of
        // those showing up is not, by itself, a problem — so the headline doesn't call one.
        List<ToolReport> control = reports.Where(r => r.Tool.IsControl).ToList();
        List<ToolReport> related = reports.Where(r => !r.Tool.IsControl).ToList();

        if (control.Count == 0)
        {
            Stripe.Background = (Brush)FindResource("Safe");
            Heading.Foreground = (Brush)FindResource("Safe");
            Heading.Text = "No remote-control programs found";
            Intro.Text = "ScamEscape didn’t find any of the remote-control programs scammers usually use. It did find " +
                         "some related programs, listed below — these are normally fine.";
        }
        else
        {
            // Only untrusted control programs count toward the warning colour. If every control
            // program is trusted, the stripe stays calm, but the heading still counts all of them.
            // For example, 2 found with both trusted reads "Found 2 remote-control programs" in
            // calm colours.
            int flagged = control.Count(r => !trusted.Contains(r.Tool.Id));
            Stripe.Background = (Brush)FindResource(flagged > 0 ? "Caution" : "Calm");
            Heading.Foreground = (Brush)FindResource(flagged > 0 ? "Caution" : "Ink");
            Heading.Text = control.Count == 1 ? "Found 1 remote-control program" : $"Found {control.Count} remote-control programs";
            Intro.Text = "These programs let another person see and control this computer. " +
                         "That’s fine if your family set them up to help you. If a stranger — someone claiming to be Microsoft, Apple, Amazon, " +
                         "your bank or “tech support” — asked you to install one, turn them off and ask someone you trust to remove them.";
        }

        // Control programs are added before the related subheading, so they always appear at the
        // top of the list.
        AddCards(control, trusted);

        // Kept apart and plainly labelled, so a row here is never mistaken for the kind of
        // remote program that a scammer actually installs.
        if (related.Count > 0)
        {
            Results.Children.Add(new TextBlock { Text = "Other remote-access programs (usually fine)", Style = (Style)FindResource("Subheading") });
            Results.Children.Add(new TextBlock
            {
                Text = "Programs for connecting to other computers, syncing files, VPNs, or company " +
                       "management. They don’t let someone control this computer on their own, " +
                       "so ScamEscape doesn’t turn them off.",
                FontSize = 18,
                Foreground = (Brush)FindResource("Muted"),
                Margin = new Thickness(0, 0, 0, 10),
            });
            AddCards(related, trusted);
        }

        // Turn them off is offered whenever any control program was found, trusted or not, because
        // the service stops all of them together.
        TurnOffButton.Visibility = control.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Files come only from control programs, matching what Files_Click opens.
        FilesButton.Visibility = control.Any(r => r.Files.Any()) ? Visibility.Visible : Visibility.Collapsed;
        // Unlike the other two buttons, this checks every report, including related ones, since
        // any of them may have an entry in installed apps.
        AppsButton.Visibility = reports.Any(r => r.Findings.Any(f => f.Kind == FindingKind.InstalledProgram)) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The status line for one program and the resource key of its colour.
    /// </summary>
    private static (string Line, string ColorKey) StatusLine(ToolReport report)
    {
        RemoteAssessment latest = ProtectionMonitor.Latest;
        // Connected is reported only when the monitor's latest assessment names this tool. That
        // check comes before the running check, so an active connection is never shown as merely
        // running.
        if (latest.Level == RemoteLevel.Active && latest.ToolIds.Contains(report.Tool.Id))
            return ("● Someone is connected through this right now", "Danger");
        if (report.IsRunning)
            return ("Running now — nobody seems to be connected", "Caution");
        return ("Installed, but not running", "Muted");
    }

    /// <summary>
    /// One card per program — used for the scammer-style ones and, separately, the related
    /// transports. <paramref name="reports"/> is either group, never both.
    /// </summary>
    private void AddCards(IEnumerable<ToolReport> reports, HashSet<string> trusted)
    {
        foreach (ToolReport report in reports)
        {
            Border card = new()
            {
                BorderBrush = (Brush)FindResource("Line"),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(18, 12, 18, 12),
                Margin = new Thickness(0, 0, 0, 10),
            };
            StackPanel body = new();
            string name = report.Tool.Name
                + (trusted.Contains(report.Tool.Id) ? "  — your family trusts this" : "")
                + (report.Tool.BuiltIn ? "  — part of Windows" : "");
            body.Children.Add(new TextBlock { Text = name, FontSize = 22, FontWeight = FontWeights.SemiBold });

            (string line, string colorKey) = StatusLine(report);
            body.Children.Add(new TextBlock { Text = line, FontSize = 19, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource(colorKey), Margin = new Thickness(0, 2, 0, 4) });

            // Process findings are left out because the status line above already says whether the
            // program is running.
            foreach (Finding f in report.Findings.Where(f => f.Kind != FindingKind.RunningNow))
                body.Children.Add(new TextBlock
                {
                    Text = "• " + RemoteToolInventory.Describe(f),
                    FontSize = 18,
                    Foreground = (Brush)FindResource("Muted"),
                    Margin = new Thickness(0, 2, 0, 0),
                });

            // A family member who recognises this as theirs gets a way to say so. Offered for
            // control tools only — a shared-folder app or a workplace suite isn't what the
            // warning is about, and shouldn't ask to be trusted.
            if (report.Tool.IsControl && !trusted.Contains(report.Tool.Id))
            {
                Button ours = new() { Content = "This one is ours", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0), Tag = report.Tool };
                ours.Click += Ours_Click;
                body.Children.Add(ours);
            }

            card.Child = body;
            Results.Children.Add(card);
        }
    }

    private async void Ours_Click(object sender, RoutedEventArgs e)
    {
        // The tool travels in the button's Tag, set when the card was built.
        if (sender is not Button { Tag: RemoteTool tool }) return;

        // Fresh status is fetched so PinSet reflects the service now, not an earlier reading.
        StatusData? status = await ServiceLink.RefreshAsync();
        if (status == null)
        {
            MessageWindow.Tell("ScamEscape service isn’t running", "Restart the computer, then try again.", Tone.Caution);
            return;
        }
        if (!status.PinSet)
        {
            MessageWindow.Tell("A family PIN is needed first",
                "Open ScamEscape’s family settings (right-click the shield near the clock) and set a family PIN. " +
                "Then come back and press “This one is ours”.", Tone.Caution);
            return;
        }

        string? choice = MessageWindow.Ask(
            $"Is {tool.Name} yours?",
            $"Only say yes if you, your family, or an I.T. provider you trust installed {tool.Name} on purpose, " +
            "to help you. Scammers ask people to install these programs.\n\n" +
            "Once it’s marked as yours, ScamEscape won’t warn about it while it’s idle. If someone connects through it, " +
            "you’ll still see a calm notice saying so.",
            Tone.Calm,
            ("yes", "Yes, it’s ours", true), ("no", "Cancel", false));
        if (choice != "yes") return;

        string? pin = PinWindow.Ask("Family member: type the family PIN.",
            async p =>
            {
                IpcResponse response = await ServiceLink.Send(
                    new IpcRequest { Cmd = IpcCommands.TrustTool, Pin = p, ToolId = tool.Id, Minutes = 0 });
                // Returning null accepts the PIN. Otherwise the service's error text goes back to
                // the PIN window.
                return response.Ok ? null : response.Error;
            });
        // A null result means the PIN window was closed without an accepted PIN, so nothing was
        // marked.
        if (pin == null) return;

        Log.Info($"Family marked {tool.Name} as theirs");
        // Rescanning redraws the cards, so this program now shows the trusted label and loses its
        // button.
        await RunAsync();
    }

    private async void TurnOff_Click(object sender, RoutedEventArgs e)
    {
        string? choice = MessageWindow.Ask(
            "Turn off all remote-control programs?",
            "Anyone connected through them will be cut off, and they won’t start again by themselves. " +
            "Nothing is deleted — a family member can turn a trusted program back on in ScamEscape’s family settings.",
            Tone.Caution,
            ("yes", "Turn them off", true), ("no", "Cancel", false));
        if (choice != "yes") return;

        TurnOffButton.IsEnabled = false;
        // Allows the service up to 30 seconds to stop the programs. The button stays disabled
        // meanwhile so the request cannot be sent twice.
        IpcResponse response = await ServiceLink.Send(new IpcRequest { Cmd = IpcCommands.StopRemoteTools }, TimeSpan.FromSeconds(30));
        // Re-enabled whatever the outcome, so the user can try again after a failure.
        TurnOffButton.IsEnabled = true;

        // An empty message on success means the service had nothing running to stop.
        if (response.Ok)
            MessageWindow.Tell("Turned off", string.IsNullOrWhiteSpace(response.Message) ? "Nothing was running." : $"Turned off: {response.Message}.", Tone.Safe);
        else
            MessageWindow.Tell("Couldn’t turn them off",
                "Restart the computer and try again, or ask someone you trust to help. (" + response.Error + ")", Tone.Caution);

        // Rescanning shows the programs' new state after the attempt.
        await RunAsync();
    }

    private void Files_Click(object sender, RoutedEventArgs e)
    {
        // Paths are compared without case, as Windows treats them, so one file is not opened
        // twice. Take(5) caps the number of Explorer windows at five, however many files were
        // found.
        IEnumerable<string> files = _reports.Where(r => r.Tool.IsControl).SelectMany(r => r.Files).Distinct(System.StringComparer.OrdinalIgnoreCase).Take(5);
        foreach (string file in files)
        {
            // Skips files removed since the scan, rather than opening Explorer on a missing path.
            if (!File.Exists(file)) continue;
            // /select opens Explorer with the file highlighted, so it's shown, not run. Explorer's
            // process handle is not needed, so it is released at once.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{file}\"") { UseShellExecute = false })?.Dispose();
        }
    }

    private void Apps_Click(object sender, RoutedEventArgs e)
    {
        // ms-settings: is a URI rather than a program, so it only opens through the shell.
        Process.Start(new ProcessStartInfo("ms-settings:appsfeatures") { UseShellExecute = true });
    }

    private async void Again_Click(object sender, RoutedEventArgs e) => await RunAsync();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
