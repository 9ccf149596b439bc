namespace ScamEscape.Service;

/// <summary>
/// Keeps the tray app running for the protected user. ScamEscape exists to
/// protect THAT person, so the tray app must be running in their session —
/// and it must NEVER be a way to switch protection off. The tray's only
/// sanctioned exit is the allowExit request to <see cref="CommandHandler"/>
/// (password-gated); any OTHER tray disappearance the service did not ask
/// for — Task Manager end task, a crash — gets the app restarted.
/// </summary>
public sealed class TrayWatchdog(ILogger<TrayWatchdog> log) : BackgroundService
{
    // Sign-in race: Winlogon counts the session as active a few seconds before
    // the user shell exists, so a freshly signed-in session gets a short grace
    // before a missing tray is treated as killed and launched again over the
    // top of the one that is still starting.
    private static readonly TimeSpan SignInGrace = TimeSpan.FromSeconds(20);
    private readonly Lock _lock = new();
    /// <summary>
    /// Cleared per session only when that session ends, so an approved exit lasts for the rest of
    /// that sign-in.
    /// </summary>
    private readonly HashSet<int> _exitAllowed = [];
    private readonly Dictionary<int, DateTimeOffset> _firstSeen = [];

    private static string TrayPath => Path.Combine(AppContext.BaseDirectory, "ScamEscape.exe");

    /// <summary>Called by the IPC handler after a password-verified exit request.</summary>
    public void AllowExit(int sessionId)
    {
        lock (_lock) _exitAllowed.Add(sessionId);
        log.LogInformation("Tray exit allowed for session {Session}", sessionId);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!File.Exists(TrayPath))
        {
            log.LogWarning("Tray app not found at {Path}; watchdog idle", TrayPath);
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try { Tick(); }
            catch (Exception ex) { log.LogWarning("Watchdog tick failed: {Error}", ex.Message); }

            await Task.Delay(TimeSpan.FromSeconds(3), stoppingToken).ConfigureAwait(false);
        }
    }

    private void Tick()
    {
        var active = SessionLauncher.ActiveUserSessions();
        var running = System.Diagnostics.Process
            .GetProcessesByName(Path.GetFileNameWithoutExtension(TrayPath))
            .Select(p => { using (p) return p.SessionId; })
            .ToHashSet();

        lock (_lock)
        {
            // Sessions can come and go; stale records must never linger.
            _exitAllowed.IntersectWith(active);
            // Removing ended sessions means a later sign-in reusing the same id gets a fresh grace
            // period and a fresh logon time.
            foreach (var gone in _firstSeen.Keys.Except(active).ToList()) _firstSeen.Remove(gone);

            foreach (var session in active)
            {
                var firstSeen = _firstSeen.TryGetValue(session, out var t)
                    ? t
                    : _firstSeen[session] = SessionLauncher.LogonTime(session) ?? DateTimeOffset.UtcNow;

                if (running.Contains(session) || _exitAllowed.Contains(session)) continue;
                if (DateTimeOffset.UtcNow - firstSeen < SignInGrace) continue;

                log.LogWarning("Tray app missing in session {Session}; restarting it", session);
                // Launching happens under the lock; a failed launch is only logged and is retried
                // on the next 3-second tick.
                if (!SessionLauncher.LaunchInSession(session, TrayPath, "--restarted"))
                    log.LogWarning("Could not start tray app in session {Session}", session);
            }
        }
    }
}
