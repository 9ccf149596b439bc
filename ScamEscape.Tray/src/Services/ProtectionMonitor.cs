/*
 * Every two seconds on the dispatcher, a tick refreshes the service status, takes a snapshot of
 * found remote tools, top-level windows, browser processes in this session and the foreground
 * window on the thread pool, and turns it into a remote-session assessment that drives the banner,
 * service alerts and StatusChanged. Each tick then compares found tool ids with a baseline saved
 * as JSON to warn about newly seen tools, and checks browser window titles for bank pages next to
 * developer tools or remote control. All popups share the one _openWarning slot: install warnings
 * held back meanwhile are retried on later ticks, and bank warnings are rate-limited per reason.
 * Until the service reports activation, ticks only record the baseline. Start begins ticking and
 * Stop ends it.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Threading;
using ScamEscape.Core;
using ScamEscape.Core.Alerts;
using ScamEscape.Core.Browsers;
using ScamEscape.Core.Catalog;
using ScamEscape.Core.Detection;
using ScamEscape.Core.Ipc;
using ScamEscape.Tray.Native;
using ScamEscape.Tray.Windows;
using Win32 = ScamEscape.Tray.Native.Win32;

namespace ScamEscape.Tray.Services;

/// <summary>
/// Watches for remote-control tools and fake bank pages, and updates the tray bar.
/// Scanning runs in the tray, in the user's session; the service stops tools.
/// </summary>
internal sealed class ProtectionMonitor
{
    /// <summary>
    /// Set on every tick, even before activation, while _last is reset to Clear then, so Latest and
    /// Current can differ.
    /// </summary>
    public static RemoteAssessment Latest { get; private set; } = RemoteAssessment.Clear;

    /// <summary>
    /// How far back injected input counts toward the assessment; the tick's log line calls it three
    /// minutes.
    /// </summary>
    private static readonly TimeSpan InjectedWindow = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Applies per reason key, not across all bank warnings.
    /// </summary>
    private static readonly TimeSpan WarningCooldown = TimeSpan.FromMinutes(10);

    private readonly RemoteToolCatalog _catalog;
    private readonly RemoteToolScanner _scanner;
    private readonly InputMonitor _input;
    private readonly SensitiveSiteMatcher _sites = SensitiveSiteMatcher.LoadEmbedded();
    private readonly BannerWindow _banner;
    private readonly EscapeFlow _escape;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Browser processes are counted only when they run in this same session.
    /// </summary>
    private readonly int _session = Process.GetCurrentProcess().SessionId;

    /// <summary>
    /// Re-entrancy guard: the timer, Start, DisconnectAsync and TrustTools all call TickAsync, and
    /// its awaits let another call start before one ends.
    /// </summary>
    private bool _ticking;
    /// <summary>
    /// The assessment last acted on; ticks compare against it so alerts and StatusChanged fire only
    /// on changes.
    /// </summary>
    private RemoteAssessment _last = RemoteAssessment.Clear;

    /// <summary>Tools already warned about this sitting.</summary>
    private readonly HashSet<string> _warnedInstalls = [];

    /// <summary>Newly noticed tools held back until the current popup clears.
    /// Keeps one prompt on screen; never drops a warning.</summary>
    private readonly HashSet<string> _pendingInstallWarnings = [];

    /// <summary>Tool ids already seen on this PC (the survives-reboot set);
    /// anything unknown the day it appears is "newly installed".</summary>
    private HashSet<string> _seenTools;

    /// <summary>False until this PC's first scan has set the baseline.</summary>
    private bool _baselineDone;

    /// <summary>The warning popup currently on screen, if any.</summary>
    private MessageWindow? _openWarning;

    /// <summary>Per-bank-page-reason: when we last warned, to avoid nagging.</summary>
    private readonly Dictionary<string, DateTimeOffset> _lastBankWarning = [];

    public event Action? StatusChanged;

    public RemoteAssessment Current => _last;

    public ProtectionMonitor(RemoteToolCatalog catalog, InputMonitor input, EscapeFlow escape)
    {
        _catalog = catalog;
        _scanner = new RemoteToolScanner(catalog);
        _input = input;
        _escape = escape;
        // If the baseline file is already there, this PC has been scanned before.
        _baselineDone = File.Exists(AppPaths.SeenToolsFile);
        _seenTools = LoadSeenTools();

        _banner = new BannerWindow();
        _banner.DisconnectRequested += async () => await DisconnectLiveAsync();
        _banner.HelpRequested += () =>
            NextStepsWindow.ShowSteps(null, ServiceLink.Status?.NetworkDisabledByUs == true);
        _banner.FamilyRequested += TrustFromBanner;

        // The handler opens windows, so it is queued onto the application dispatcher instead of
        // running on the raising thread.
        _input.DevToolsShortcutPressed += () =>
            System.Windows.Application.Current.Dispatcher.BeginInvoke(OnDevToolsShortcut);

        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(2),
        };
        _timer.Tick += async (_, _) => await TickAsync();
    }

    public void Start()
    {
        _timer.Start();
        // Runs a first tick at once instead of after the first two-second interval; failures are
        // caught inside TickAsync.
        _ = TickAsync();
    }

    private Snapshot Take()
    {
        var tools = _scanner.Scan();
        var windows = Win32.TopLevelWindows();
        var browserPids = new HashSet<int>();
        // Processes that exit or can't be read mid-scan throw InvalidOperationException and are
        // skipped; each Process is disposed.
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                try
                {
                    if (p.SessionId == _session && BrowserCatalog.MatchProcess(p.ProcessName) is not null)
                        browserPids.Add(p.Id);
                }
                catch (InvalidOperationException) { }
            }
        }
        return new Snapshot(tools, windows, browserPids, Win32.GetForegroundWindow());
    }

    private async Task TickAsync()
    {
        // A tick that arrives while one is running is dropped, not queued.
        if (_ticking) return;
        _ticking = true;
        try
        {
            var status = await ServiceLink.RefreshAsync();
            var snap = await Task.Run(Take);
            var assessment = RemoteSessionAssessor.Assess(
                RemoteToolScanner.ToObservations(snap.Tools),
                _input.InjectedInputWithin(InjectedWindow),
                Win32.IsRemoteDesktopSession(),
                ServiceLink.TrustedToolIds());
            Latest = assessment;

            // A null status (service unreachable) is not treated as "not activated", so warnings
            // still run.
            if (status is not null && !status.Activated)
            {
                // Not activated yet: only record the baseline, never warn.
                _banner.Update(RemoteAssessment.Clear);
                // Clears the bar state once, raising StatusChanged only if it wasn't already None.
                if (_last.Level != RemoteLevel.None)
                {
                    _last = RemoteAssessment.Clear;
                    StatusChanged?.Invoke();
                }

                RecordToolsAsBaseline(snap, status);
                return;
            }

            _banner.Update(assessment);

            if (assessment.Level == RemoteLevel.Active && !assessment.AllTrusted)
            {
                // Alerts only when entering Active or when the tool list changes, so the same
                // session doesn't alert every two seconds; fully trusted sessions never alert.
                if (_last.Level != RemoteLevel.Active || _last.ToolList != assessment.ToolList)
                {
                    Log.Warn("Remote session detected: " + assessment.ToolList);
                    ServiceLink.Alert(AlertType.RemoteSession, assessment.ToolList);
                }
            }

            // A change in level, tool list or trust replaces _last and notifies listeners; the log
            // names processes flagged as live sessions.
            if (assessment.Level != _last.Level || assessment.ToolList != _last.ToolList ||
                assessment.AllTrusted != _last.AllTrusted)
            {
                var sessionNames = snap.Tools.Where(f => f.LiveSessionProcess)
                    .Select(f => f.ProcessName).Distinct().ToList();
                Log.Info($"Bar: {_last.Level} -> {assessment.Level} ({assessment.ToolList}); " +
                    $"session process: {(sessionNames.Count > 0 ? string.Join(",", sessionNames) : "none")}; " +
                    $"remote input in last 3 min: {_input.InjectedInputWithin(InjectedWindow)}");
                _last = assessment;
                StatusChanged?.Invoke();
            }

            CheckForNewTools(snap, status);
            CheckBankPages(snap, assessment);
        }
        catch (Exception e)
        {
            // Errors are logged and swallowed so the timer keeps ticking.
            Log.Error("Monitor tick failed", e);
        }
        finally
        {
            _ticking = false;
        }
    }

    /// <summary>Warn about remote tools that appeared since the last baseline.</summary>
    private void CheckForNewTools(Snapshot snap, StatusData? status)
    {
        var trusted = ServiceLink.TrustedToolIds();
        var candidates = new List<RemoteTool>();

        // Anything not yet recorded on this PC? After a reboot the file is
        // already there, so a tool installed while ScamEscape was off still
        // reads as new.
        foreach (var tool in snap.Tools.Select(f => f.Tool).DistinctBy(t => t.Id))
            if (_seenTools.Add(tool.Id))
            {
                SaveSeenTools();
                if (_baselineDone) candidates.Add(tool);
            }

        // The service also reports newly installed tools.
        foreach (var id in status?.NewlyInstalledTools ?? [])
        {
            // Ids the service reports that the catalog doesn't know are skipped.
            var tool = _catalog.GetById(id);
            if (tool is not null) candidates.Add(tool);
        }

        // Example: new tools A and B on one tick: A opens the popup, so B goes to pending and is
        // retried on the first tick after A's popup closes.
        foreach (var tool in candidates.DistinctBy(t => t.Id))
        {
            if (trusted.Contains(tool.Id) || _warnedInstalls.Contains(tool.Id)) continue;
            // A tool trusted or already warned about this run is never deferred or shown.
            if (_openWarning is not null)
            {
                // Already showing; remember and ask again when the popup clears.
                _pendingInstallWarnings.Add(tool.Id);
                continue;
            }

            _warnedInstalls.Add(tool.Id);
            _pendingInstallWarnings.Remove(tool.Id);
            ShowInstallWarning(tool);
        }

        // Retry newly installed tools held back while the popup was open.
        if (_openWarning is null)
        {
            foreach (var id in _pendingInstallWarnings.ToList())
            {
                _pendingInstallWarnings.Remove(id);
                var tool = _catalog.GetById(id);
                if (tool is not null && !trusted.Contains(id) && _warnedInstalls.Add(id))
                {
                    ShowInstallWarning(tool);
                    break;
                }
            }
        }

        // The very first scan only records what's there.
        if (!_baselineDone)
        {
            // Saved even when no tools were found, so the file exists and the next run counts as
            // baselined.
            SaveSeenTools();
            _baselineDone = true;
        }
    }

    /// <summary>While not activated, records what's there instead of warning.</summary>
    private void RecordToolsAsBaseline(Snapshot snap, StatusData status)
    {
        // Tools the service reports as new before activation count as warned, so they won't prompt
        // once activated in this run.
        foreach (var id in status.NewlyInstalledTools) _warnedInstalls.Add(id);
        var changed = false;
        foreach (var tool in snap.Tools.Select(f => f.Tool).DistinctBy(t => t.Id))
            changed |= _seenTools.Add(tool.Id);
        // Writes the file on the first call even with nothing found, so it exists afterwards.
        if (changed || !_baselineDone) SaveSeenTools();
        _baselineDone = true;
    }

    private void ShowInstallWarning(RemoteTool tool)
    {
        // Only one popup at a time; callers that need a retry keep the id in
        // _pendingInstallWarnings.
        if (_openWarning is not null) return;
        Log.Warn("New remote tool noticed: " + tool.Name);
        _openWarning = MessageWindow.Open(
            "Did someone on the phone ask you to install " + tool.Name + "?",
            tool.Name + " lets another person see and control this computer from anywhere.\n\n" +
            "Scammers pretending to be Microsoft, Apple, Amazon, your bank, or “tech support” " +
            "ask people to install it. If a stranger asked you to, press “Stop it” and hang up " +
            "the phone." + OnlyYou(),
            Tone.Danger,
            async choice =>
            {
                // Cleared first so later ticks can show held-back warnings; any choice other than
                // stop or family just closes the popup.
                _openWarning = null;
                if (choice == "stop")
                    await DisconnectAsync([tool.Id]);
                else if (choice == "family")
                    TrustTools([tool.Id], [tool.Name]);
            },
            ("stop", "Stop it", true),
            ("family", "My family or a trusted I.T. provider set this up", false));
    }

    private void OnDevToolsShortcut()
    {
        var fg = Win32.GetForegroundWindow();
        // The process may have exited by now, in which case GetProcessById throws
        // ArgumentException and nothing is shown.
        Win32.GetWindowThreadProcessId(fg, out uint pid);
        string? processName = null;
        try
        {
            using var p = Process.GetProcessById((int)pid);
            processName = p.ProcessName;
        }
        catch (ArgumentException) { }
        if (processName is null || BrowserCatalog.MatchProcess(processName) is null) return;

        // Only warn when the shortcut was pressed on a bank page.
        var title = Win32.GetWindowText(fg);
        // Sensitivity is judged only from the foreground window's title.
        if (!_sites.IsSensitive(title)) return;

        ShowBankWarning("devtools-key",
            "A developer-tools shortcut was pressed on a bank or payment page.");
    }

    private void CheckBankPages(Snapshot snap, RemoteAssessment assessment)
    {
        var browserWindows = snap.Windows
            .Where(w => snap.BrowserPids.Contains(w.Pid))
            .ToList();

        // Both checks look across every browser window in this session, not only the foreground
        // one.
        var devToolsOpen = browserWindows.Any(w => DevToolsShortcut.IsDevToolsWindowTitle(w.Title));
        var bankOpen = browserWindows.Any(w => _sites.IsSensitive(w.Title));
        // True only when the foreground window is one of those browser windows and its non-null
        // title matches a bank page.
        var bankForeground =
            browserWindows.FirstOrDefault(w => w.Hwnd == snap.Foreground) is
                { Title: { } fgTitle } && _sites.IsSensitive(fgTitle);

        // DevTools window open while a bank page exists in another browser window.
        if (devToolsOpen && bankOpen)
        {
            ShowBankWarning("devtools-window",
                "Developer tools were opened next to a bank or payment page.");
            // The developer-tools case wins; the remote-control check is skipped that tick.
            return;
        }

        // Remote control + bank tab in front.
        if (assessment.Level == RemoteLevel.Active && !assessment.AllTrusted && bankForeground)
        {
            // Requires the bank page in front, unlike the developer-tools case.
            ShowBankWarning("remote+bank",
                "Someone is controlling this computer (" + assessment.ToolList +
                ") while a bank or payment page is open.");
        }
    }

    private void ShowBankWarning(string reason, string detail)
    {
        // Returns before the cooldown is stamped, and nothing is queued; condition-based reasons
        // show again on a later tick if still true.
        if (_openWarning is not null) return;
        if (_lastBankWarning.TryGetValue(reason, out var last) &&
            DateTimeOffset.UtcNow - last < WarningCooldown)
            return;
        // Example: "devtools-window" shown at 10:00 won't repeat until 10:10, but "remote+bank"
        // may show in between.
        _lastBankWarning[reason] = DateTimeOffset.UtcNow;

        Log.Warn("Bank page warning: " + reason);
        ServiceLink.Alert(AlertType.BankPageTampering, null);
        _openWarning = MessageWindow.Open(
            "Stop — the balance on this screen may be fake",
            "Someone may be changing what your bank page shows. Scammers do this to make it " +
            "look like they sent you too much money by mistake, then ask you to " +
            "“pay it back”.\n\n" +
            "• Don’t send money, buy gift cards, or move money between your accounts " +
            "because someone asked.\n" +
            "• Hang up, then call your bank using the number on the back of your card." + OnlyYou(),
            Tone.Danger,
            async choice =>
            {
                _openWarning = null;
                if (choice == "escape") await _escape.RunAsync();
            },
            ("escape", "Get me out (Ctrl+Alt+E)", destructive: true),
            ("ok", "I understand", false));
    }

    /// <summary>An extra paragraph about what only the user can see, if there is one.</summary>
    private string OnlyYou()
    {
        // Passes whether the last assessment includes Remote Desktop; an empty detail adds
        // nothing.
        var detail = CaptureShield.OnlyYouCanSee(_last.ToolIds.Contains(RemoteSessionAssessor.RdpToolId));
        return string.IsNullOrEmpty(detail) ? "" : "\n\n" + detail;
    }

    /// <summary>
    /// The bar's disconnect action: stops the connected remote tools, and tells
    /// people what to do about plain Windows Remote Desktop, which has no separate
    /// process to stop.
    /// </summary>
    private async Task DisconnectLiveAsync()
    {
        // Remote Desktop has no process to stop, so its id is left out; with no other ids, this
        // goes straight to the Remote Desktop message.
        var stoppable = _last.ToolIds.Where(id => id != RemoteSessionAssessor.RdpToolId).ToList();
        if (stoppable.Count > 0)
        {
            await DisconnectAsync(stoppable);
            // DisconnectAsync ticks first, so this checks the updated _last; example: ids [X, rdp]
            // stop X and then still show the message.
            if (!_last.ToolIds.Contains(RemoteSessionAssessor.RdpToolId)) return;
        }

        Log.Warn("Disconnect pressed during a Remote Desktop session");
        MessageWindow.Tell(
            "Turn off the internet to disconnect",
            "This connection uses Windows Remote Desktop, which ScamEscape can’t close " +
            "by itself.\n\n" +
            "Press Ctrl + Alt + E now. It turns the internet off, which ends " +
            "the connection. Or turn off Wi-Fi, or unplug the internet cable.",
            Tone.Danger);
    }

    /// <summary>Stops remote tools (all of them if <paramref name="toolIds"/> is null).</summary>
    public async Task DisconnectAsync(List<string>? toolIds = null)
    {
        // A null toolIds is sent as is; the wait is capped at thirty seconds.
        var response = await ServiceLink.Send(
            new IpcRequest { Cmd = IpcCommands.StopRemoteTools, ToolIds = toolIds },
            TimeSpan.FromSeconds(30));
        var names = response.Ok ? response.Message : null;
        Log.Warn("Disconnect pressed; stopped: " + (names ?? response.Error));

        // Refreshes the bar before showing next steps; success with an empty message means nothing
        // was connected, and failure shows the cut-the-internet advice.
        await TickAsync();
        NextStepsWindow.ShowSteps(
            string.IsNullOrWhiteSpace(names)
                ? (response.Ok
                    ? "• Nothing was connected."
                    : "• ScamEscape couldn’t reach its service. Turn off Wi-Fi or unplug the internet cable now.")
                : "• Disconnected: " + names + ". Nobody can control this computer through it now.",
            ServiceLink.Status?.NetworkDisabledByUs == true);
    }

    /// <summary>Trust the connected tool(s) from the bar, after a family PIN.</summary>
    private void TrustFromBanner(RemoteAssessment a)
    {
        // Already-trusted ids are skipped, but the prompt lists every connected tool's name.
        var ids = a.ToolIds.Where(id => !ServiceLink.TrustedToolIds().Contains(id)).ToList();
        TrustTools(ids, a.ToolNames);
    }

    /// <summary>Trust these remote tools (after asking how long), with the family PIN.</summary>
    private void TrustTools(IReadOnlyList<string> ids, IReadOnlyList<string> names)
    {
        if (ids.Count == 0) return;
        // Only an explicit PinSet false stops here; a null Status goes on to the prompt.
        if (ServiceLink.Status is { PinSet: false })
        {
            MessageWindow.Tell(
                "A family PIN is needed first",
                "Trusting a remote-control program needs the family PIN. Open ScamEscape’s " +
                "family settings to set one.",
                Tone.Caution);
            return;
        }

        var minutes = MessageWindow.Ask(
            "Trust " + string.Join(", ", names) + "?",
            "Only for your family, or an I.T. provider you know and chose yourself. " +
            "ScamEscape will still show a notice whenever someone connects.",
            Tone.Calm,
            ("120", "For 2 hours", destructive: true),
            ("0", "Always", false),
            ("cancel", "Cancel", false));
        // The chosen key is the duration: "120" minutes or "0", labelled Always.
        if (minutes is null or "cancel") return;

        PinWindow.Ask("Family member: type the family PIN.",
            async pin =>
            {
                // One TrustTool request per id; the first failure returns its error to the PIN
                // window and skips the rest, while ids already trusted stay trusted.
                foreach (var id in ids)
                {
                    var r = await ServiceLink.Send(new IpcRequest
                    {
                        Cmd = IpcCommands.TrustTool,
                        Pin = pin,
                        ToolId = id,
                        Minutes = int.Parse(minutes),
                    });
                    if (!r.Ok) return r.Error;
                }

                // Null tells the PIN window every id was accepted.
                return null;
            },
            "Family PIN", true, false);
        _ = TickAsync();
    }

    // === Seen-tool baseline ====================================================

    /// <summary>What was here when ScamEscape was last running (tool ids).</summary>
    private static HashSet<string> LoadSeenTools()
    {
        try
        {
            // A missing, unreadable or corrupt file, or JSON null, yields an empty set.
            if (File.Exists(AppPaths.SeenToolsFile))
                return JsonSerializer.Deserialize<HashSet<string>>(
                    File.ReadAllText(AppPaths.SeenToolsFile)) ?? [];
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }

        return [];
    }

    private void SaveSeenTools()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.UserDataDir);
            // Write failures are ignored; the set then lives only in memory for this run.
            File.WriteAllText(AppPaths.SeenToolsFile, JsonSerializer.Serialize(_seenTools));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public void Stop()
    {
        // A tick already in progress is not awaited.
        _timer.Stop();
        _banner.Close();
    }

    private sealed record Snapshot(
        IReadOnlyList<RemoteToolScanner.Found> Tools,
        List<(nint Hwnd, int Pid, string Title)> Windows,
        HashSet<int> BrowserPids,
        nint Foreground);
}
