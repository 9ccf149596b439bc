using System.Diagnostics;
using ScamEscape.Core.Catalog;
using ScamEscape.Core.Detection;
using ScamEscape.Core.Ipc;
using ScamEscape.Tray.Windows;

namespace ScamEscape.Tray.Services;

/// <summary>
/// The Escape. One press must end in BOTH things: the person on the line no longer has control of
/// the mouse and keyboard (remote-tool programs stopped), AND the computer can no longer reach the
/// internet (network switched off).
///
/// The service stops the remote-tool programs and switches the network off; this process closes
/// the browsers, and closes remote-tool programs itself when the service can't be reached.
/// </summary>
internal sealed class EscapeFlow
{
    private readonly RemoteToolCatalog _catalog;

    /// <summary>
    /// This guard only works because RunAsync runs on the UI thread; a second press while an escape
    /// is running does nothing.
    /// </summary>
    private bool _running;

    public EscapeFlow(RemoteToolCatalog catalog) => _catalog = catalog;

    /// <summary>
    /// Stops the remote tools and closes the browsers, then tells the family, then turns the
    /// network off.
    ///
    /// Alerting comes BEFORE cutting the internet off, and the cut happens regardless of whether
    /// the alert worked. A delivery failure cannot be a reason to stay online; it can only change
    /// what we say.
    /// </summary>
    public async Task RunAsync()
    {
        if (_running) return;
        _running = true;
        Log.Warn("Escape started");

        var window = new EscapeProgress();
        window.Show();

        var summary = new List<string>();
        var networkOff = false;

        try
        {
            window.Set(0, "…", "Cutting off anyone connected to this computer");
            window.Set(1, "…", "Closing your web browsers");

            // They are independent, so start them both at once.
            var stopping = ServiceLink.Send(new IpcRequest { Cmd = IpcCommands.StopRemoteTools },
                timeout: TimeSpan.FromSeconds(40));
            var closingBrowsers = BrowserCloser.CloseAllAsync();

            var stopped = await stopping;
            // Unreachable, TimedOut and Ok split the outcome into four cases. Only Unreachable
            // leads to the no-service path further down; a timeout still counts as the service
            // being up.
            var serviceUp = !stopped.Unreachable;

            if (stopped.Ok)
            {
                var m = stopped.Message ?? "";
                var detail = m.Length > 0
                    ? "Cut off remote control: " + m
                    : "Nobody was connected through a remote-control program";
                window.Set(0, "✓", detail);
                summary.Add(m.Length > 0
                    ? "• Cut off remote control: " + m + ". Nobody can control this computer through it now."
                    : "• No remote-control programs were running.");
            }
            else if (stopped.TimedOut)
            {
                // Close what we can ourselves and press on; a slow stop is not a reason to leave
                // the computer online.
                var killed = KillRemoteToolsInThisSession();
                window.Set(0, "!", "Still cutting off remote control — this is taking longer than usual");
                summary.Add(killed.Count > 0
                    ? "• Closed: " + string.Join(", ", killed) +
                      ". ScamEscape is still stopping the rest."
                    : "• ScamEscape is still stopping remote-control programs.");
                Log.Warn("Stopping remote tools timed out during escape; carrying on");
            }
            else if (serviceUp)
            {
                // Error is assumed to be set whenever a reachable service reports that it failed.
                window.Set(0, "✗", stopped.Error!);
                summary.Add("• " + stopped.Error);
            }
            else
            {
                // The service isn't running, but this process is in the user's own session, so it
                // can still close the remote-tool programs the user is running.
                var killed = KillRemoteToolsInThisSession();
                window.Set(0, killed.Count > 0 ? "✓" : "✗", killed.Count > 0
                    ? "Closed: " + string.Join(", ", killed)
                    : "Couldn’t reach ScamEscape’s protection service");
                if (killed.Count > 0) summary.Add("• Closed: " + string.Join(", ", killed) + ".");
                Log.Warn("Service unavailable during escape: " + stopped.Error);
            }

            var browsers = await closingBrowsers;
            window.Set(1, "✓", browsers.Count > 0
                ? "Closed your web browsers: " + string.Join(", ", browsers)
                : "No web browsers were open");
            summary.Add(browsers.Count > 0
                ? "• Closed your web browsers: " + string.Join(", ", browsers) + ". Scam pages won’t come back when you open them again."
                : "• No web browsers were open.");

            // Without the service, nothing can send alerts or turn the network off, so the user is
            // told to do it by hand. networkOff stays false, so the next-steps window shows the
            // steps for a computer that is still online.
            if (!serviceUp)
            {
                // Nothing left that could cut the internet off, so there's nothing to wait for.
                window.Set(2, "✗", "Couldn’t tell your family (protection service not running)");
                window.Set(3, "!", "Turn off Wi-Fi, or unplug the internet cable, now");
                summary.Add("• ScamEscape couldn’t turn the internet off. Turn off Wi-Fi, or unplug the internet cable, now.");
                await Task.Delay(1500);
                return;
            }

            // Tell the family BEFORE cutting the internet off.
            window.Set(2, "…", "Letting your family know (this can take up to 30 seconds)");
            // The 45-second timeout is longer than the 30 seconds the user is told, which gives
            // the service time to finish and reply. A null Alerts counts as not delivered.
            var alerts = (await ServiceLink.Send(new IpcRequest { Cmd = IpcCommands.EscapeAlerts },
                timeout: TimeSpan.FromSeconds(45))).Alerts;

            if (alerts?.Outcome == AlertReport.Sent)
            {
                var who = alerts.Contacts == 1 ? "Your family member has" : "Your family has";
                window.Set(2, "✓", who + " been told");
                summary.Add("• Let your family know.");
                if (alerts.PendingLeft > 0)
                    summary.Add("• Some earlier alerts will be sent once the internet is back on.");
            }
            else if (alerts?.Outcome == AlertReport.NotSetUp)
            {
                window.Set(2, "–", "Family alerts aren’t set up");
            }
            else
            {
                // The alert is left queued and goes out when the internet is back on.
                window.Set(2, "✗", "Couldn’t reach your family right now — they’ll be told as soon as the internet is back on");
                summary.Add("• Couldn’t reach your family yet. They’ll be told as soon as the internet is back on.");
            }

            // Last, so the alert above could still be delivered.
            if (ServiceLink.Status?.CutInternetOnEscape ?? true)
            {
                window.Set(3, "…", "Turning the internet off");
                var off = await ServiceLink.Send(new IpcRequest { Cmd = IpcCommands.NetworkOff }, timeout: TimeSpan.FromSeconds(60));
                // The reply message is read as a count of disabled adapters. Anything that is not
                // a number becomes -1, which counts as "nothing disabled".
                if (!int.TryParse(off.Message, out var disabled)) disabled = -1;
                var status = await ServiceLink.RefreshAsync();
                // The service's own report after the refresh wins. The reply is used only if no
                // status came back, and then it must say both Ok and at least one adapter.
                networkOff = status?.NetworkDisabledByUs ?? (off.Ok && disabled > 0);
                if (networkOff)
                {
                    window.Set(3, "✓", "The internet is now off");
                    summary.Add("• Turned the internet off.");
                }
                else
                {
                    window.Set(3, "!", "Couldn’t turn the internet off — turn off Wi-Fi or unplug the cable");
                    summary.Add("• ScamEscape couldn’t turn the internet off. Turn off Wi-Fi, or unplug the internet cable, now.");
                    Log.Warn("Network off failed: " + off.Error);
                }
            }
            else
            {
                window.Set(3, "–", "Internet left on (family setting)");
            }

            // Let them take it in before the next window appears.
            await Task.Delay(1500);
        }
        catch (Exception ex)
        {
            Log.Error("Escape failed", ex);
            summary.Clear();
            summary.Add("Something went wrong. Turn the computer off by holding the power button, then call someone you trust.");
        }
        finally
        {
            // finally always shows the next steps and clears _running, even after an error or the
            // early return when the service is down.
            window.Close();
            // What to do next; which steps are shown depends on whether the internet was cut.
            NextStepsWindow.ShowSteps(string.Join(Environment.NewLine, summary), networkOff);
            _running = false;
        }
    }

    /// <summary>
    /// "What WOULD happen" — a dry run. Nothing is closed, nothing is switched off, and nothing is
    /// sent; it only reports what is running now and what the settings say.
    /// </summary>
    public void Practice()
    {
        var browsers = BrowserCloser.RunningBrowsers();
        var remote = new RemoteToolScanner(_catalog).Scan()
            .Select(f => f.Tool.Name).Distinct().ToList();

        // What the user's actual settings say happens — not what Escape does by default.
        var status = ServiceLink.Status;
        // Defaults to true, the same as RunAsync, so the practice run predicts what a real escape
        // would do.
        var cut = status?.CutInternetOnEscape ?? true;

        var lines = new List<string>
        {
            browsers.Count > 0 ? "• Close: " + string.Join(", ", browsers) : "• No web browsers are open right now.",
            remote.Count > 0 ? "• Cut off: " + string.Join(", ", remote) : "• No remote-control programs are running.",
        };
        if (cut) lines.Add("• Turn the internet off until you turn it back on.");
        var helper = ServiceLink.Status?.HelperName;
        lines.Add(helper is null
            ? "• Show you a list of what to do next, starting with calling someone you trust."
            : "• Show you a list of what to do next, starting with calling " + helper + ".");

        MessageWindow.Tell("Practice — nothing was closed", string.Join(Environment.NewLine, new[]
        {
            "If you pressed Ctrl + Alt + E right now, ScamEscape would:",
            string.Join(Environment.NewLine, lines),
            "",
            "Use it any time something on the screen scares you, or someone on the phone is " +
                "telling you what to click.",
        }), Tone.Calm);
    }

#pragma warning disable CA1031 // a process we can't kill (not ours, already gone) is not an error
    /// <summary>
    /// Stops the remote-tool programs from here, so the Escape works even when the service isn't
    /// reachable. The tray runs as the user, so it can stop whatever that user is running.
    /// </summary>
    private List<string> KillRemoteToolsInThisSession()
    {
        var stopped = new HashSet<string>();
        foreach (var f in new RemoteToolScanner(_catalog).Scan())
        {
            try
            {
                // The process is found again by PID, because the scan only gives PIDs. If it has
                // already exited, GetProcessById throws ArgumentException and the tool is skipped.
                using var p = Process.GetProcessById(f.Pid);
                // Killing the whole process tree also ends the child processes the tool started. A
                // tool's name is added only after a kill actually succeeded.
                p.Kill(entireProcessTree: true);
                stopped.Add(f.Tool.Name);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
                                            or System.ComponentModel.Win32Exception
                                            or AggregateException) { }
        }
        return stopped.ToList();
    }
#pragma warning restore CA1031
}
