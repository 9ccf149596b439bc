namespace ScamEscape.Service;

/// <summary>
/// Watches for remote-control tool services installed AFTER baseline — a
/// fraudster frequently walks the victim through installing their tool
/// before connecting. New tools are surfaced to the app (which pops the
/// permanent stop warning) and alerted.
/// </summary>
public sealed class ToolInstallWatcher(
    RemoteToolStopper stopper, ProtectionStore store, RelayClient relay,
    ILogger<ToolInstallWatcher> log) : BackgroundService
{
    /// <summary>Tool names installed in the last ~15 min, for the app's next heartbeat poll.</summary>
    public List<string> RecentlyInstalled
    {
        get
        {
            lock (_lock)
            {
                // Expiry is pruned on read, so entries older than 15 minutes disappear only when
                // the app polls; a tool installed twice in the window is reported once.
                _recent.RemoveAll(r => DateTimeOffset.UtcNow - r.At > TimeSpan.FromMinutes(15));
                return _recent.Select(r => r.Tool).Distinct().ToList();
            }
        }
    }

    // Tool services currently RUNNING right now. Surfaced to the app via
    // heartbeat so the scam-tool banner can render without waiting for a
    // new-install event.
    public List<string> RunningToolServices { get { lock (_lock) return [.. _running]; } }

    private readonly Lock _lock = new();
    private readonly List<(string Tool, DateTimeOffset At)> _recent = [];
    private List<string> _running = [];

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The flag is set only after a successful check, so a failing first pass stays in
                // baseline mode and retries rather than alerting on tools that were already there.
                var baselineOnly = !store.State.ToolBaselineDone;
                Check(baselineOnly);
                if (baselineOnly)
                    store.UpdateState(s => s with { ToolBaselineDone = true });
            }
            catch (Exception ex) { log.LogWarning("Install check failed: {Error}", ex.Message); }
            // A cancelled stop token makes the delay throw, which ends the loop; exceptions from
            // Check are logged and the 10-second cycle continues.
            await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken).ConfigureAwait(false);
        }
    }

    private void Check(bool baselineOnly)
    {
        var found = stopper.FindToolServices();
        // Replaced wholesale each pass, so a tool that stops running drops out of the banner
        // within one cycle.
        lock (_lock)
            _running = [.. found.Where(s => s.Running).Select(s => s.Tool.Id).Distinct()]; // surface live scam tools

        var known = store.State.KnownToolServices.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Newness is keyed by service name, case-insensitively, so reinstalling under the same
        // name never alerts again.
        var fresh = found.Where(s => !known.Contains(s.ServiceName)).ToList();
        if (fresh.Count == 0) return;

        store.UpdateState(s => s with
        {
            KnownToolServices = s.KnownToolServices.Union(fresh.Select(f => f.ServiceName)).ToList()
        });

        if (baselineOnly) return; // first run records the box as it already is

        // Several services from one tool produce a single log entry, recent record and alert.
        foreach (var tool in fresh.Select(f => f.Tool).DistinctBy(t => t.Id))
        {
            log.LogWarning("New remote-control service installed: {Tool}", tool.Name);
            lock (_lock)
                _recent.Add((tool.Id, DateTimeOffset.UtcNow));
            // The alert is fire-and-forget so a slow relay never delays the scan; trusted tools
            // are still logged and surfaced to the app.
            if (!store.ActiveTrustedToolIds().Contains(tool.Id))
                _ = relay.SendAlertAsync(ScamEscape.Core.Alerts.AlertType.ToolInstalled, tool.Name);
        }
    }
}
