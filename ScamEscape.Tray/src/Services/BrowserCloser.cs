using System.Diagnostics;
using ScamEscape.Core.Browsers;

namespace ScamEscape.Tray.Services;

/// <summary>
/// Ends every browser process running in the current user's session and clears their
/// session-restore files, so the pages that were open don't come back the next time the browser
/// is started.
/// </summary>
internal static class BrowserCloser
{
    /// <summary>Names of the browsers currently running, without stopping anything.</summary>
    public static List<string> RunningBrowsers()
    {
        var found = BrowserProcesses();
        // Only the names are needed, so the handles opened during enumeration are released here.
        foreach (var f in found) f.Process.Dispose();
        return found.Select(p => p.Info.Name).Distinct().ToList();
    }

    /// <summary>
    /// Stops browser processes, then clears their crash-recovery files and marks the profiles as
    /// closed normally — so what is showing on screen right now is NOT what comes back. Returns
    /// the browsers that were found running before closing.
    /// </summary>
    public static Task<List<string>> CloseAllAsync() => Task.Run(CloseAllCoreAsync);

    private static async Task<List<string>> CloseAllCoreAsync()
    {
        var names = new List<string>();
        SessionFileCleaner.Result? result = null;
        var deleted = 0;
        var marked = 0;

        // Up to three kill-then-clean rounds. A file still locked usually means a browser or
        // helper is still alive or has just been restarted, so each later round scans again, kills
        // again and retries the cleanup.
        for (var round = 1; round <= 3; round++)
        {
            var found = BrowserProcesses();
            // Only names not seen in an earlier round are added, so the returned list has each
            // browser once, in the order it was first found.
            var discovered = found
                .Select(f => f.Info.Name)
                .Distinct()
                .Where(n => !names.Contains(n))
                .ToList();
            names.AddRange(discovered);

            // The first round waits up to 10 seconds, because that is when most processes are
            // going down; later rounds only have to catch stragglers, so they wait 5.
            await KillAndWaitAsync(found, TimeSpan.FromSeconds(round == 1 ? 10 : 5));

            result = SessionFileCleaner.CleanAllForCurrentUser();
            deleted += result.Deleted.Count;
            marked += result.ProfilesMarkedClean;

            // Stopping as soon as nothing failed keeps the usual case to one round. After round 3,
            // whatever is still locked is only logged, not retried.
            if (result.Failed.Count == 0) break;

            Log.Warn($"Round {round}: {result.Failed.Count} session file(s) still locked: {string.Join("; ", result.Failed.Take(5))}");
            await Task.Delay(1000);
        }

        Log.Info(
            $"Closed browsers: {string.Join(", ", names)}; removed {deleted} session file(s); " +
            $"marked {marked} profile(s) as closed normally; {result!.Failed.Count} could not be removed");
        return names;
    }

    /// <summary>
    /// Kills the found browsers and waits (up to <paramref name="wait"/>) for them to be gone, so
    /// nothing can write a session file back out afterwards. A browser often spawns helpers that
    /// linger a few seconds.
    /// </summary>
    private static async Task KillAndWaitAsync(List<(Process Process, BrowserInfo Info)> found, TimeSpan wait)
    {
            foreach (var f in found)
            {
                try { f.Process.Kill(); }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                                                or InvalidOperationException
                                                or NotSupportedException) { }   // already exited, or not ours
            }

            var deadline = DateTime.UtcNow + wait;
            // Waiting ends when every process has gone or the deadline passes, whichever is first.
            // A process that will not die only delays things until the deadline; it does not stop
            // the cleanup from running.
            while (DateTime.UtcNow < deadline && found.Any(f => !HasExited(f.Process)))
                await Task.Delay(150);

            // Each handle was opened during enumeration and is released once this round is over,
            // whether or not the process exited.
            foreach (var f in found)
            {
                f.Process.Dispose();
            }
    }

    /// <summary>
    /// Whether a process we hold a handle for has gone. A process can exit between enumeration and
    /// this check, and once it has, the handle stops being queryable — that counts as gone.
    /// </summary>
    private static bool HasExited(Process p)
    {
        try
        {
            return p.HasExited;
        }
        catch (InvalidOperationException) { return true; }
        catch (System.ComponentModel.Win32Exception) { return true; }
    }

    /// <summary>
    /// Browser processes running in the current user's session, each paired with the catalog
    /// entry it belongs to.
    /// </summary>
    private static List<(Process Process, BrowserInfo Info)> BrowserProcesses()
    {
        var sessionId = Process.GetCurrentProcess().SessionId;
        var found = new List<(Process, BrowserInfo)>();

        foreach (var p in Process.GetProcesses())
        {
            BrowserInfo? info = null;
            try
            {
                // Only processes in this session are matched, so browsers belonging to other users
                // signed in to the same machine are left alone. Reading SessionId can throw once
                // the process has exited.
                if (p.SessionId == sessionId)
                    info = BrowserCatalog.MatchProcess(p.ProcessName);
            }
            catch (InvalidOperationException) { }   // exited between GetProcesses and here

            if (info is null)
            {
                // Processes that are not browsers are disposed at once, so only the handles in the
                // returned list stay open.
                p.Dispose();
                continue;
            }
            found.Add((p, info));
        }

        return found;
    }
}
