using System.Text.RegularExpressions;

namespace ScamEscape.Core.Browsers;

/// <summary>
/// Tabs that were open before ScamEscape was running must not reappear at the next
/// browser start. Every supported browser keeps its tabs and its closed tabs in
/// recovery files, and a Chromium browser that last exited uncleanly (because the
/// computer was turned off mid-session) restores every one of those tabs on its next
/// start - including a remote-assistance page or a bank page that was open at the time.
///
/// Cleaning before launch removes the RESTORE SET and marks the last exit as clean,
/// so the browser opens a plain new-tab page instead. It never touches history,
/// bookmarks, saved passwords or autofill - only the files that restore tabs.
/// </summary>
public static partial class SessionFileCleaner
{
    /// <summary>Chromium files that hold the previous session's tabs.</summary>
    private static readonly string[] ChromiumSessionFiles =
        ["Current Session", "Current Tabs", "Last Session", "Last Tabs"];

    /// <summary>Detailed outcome: what was removed, what was locked by a running browser, and how many profiles were marked clean.</summary>
    public sealed record Result(List<string> Deleted, List<string> Failed, int ProfilesMarkedClean);

    /// <summary>Cleans every catalogued browser for the interactive user. Errors never reach the caller: a running browser or a locked file is reported back, never thrown.</summary>
    public static Result CleanAllForCurrentUser()
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return CleanAllDetailed(local, roaming);
    }

    /// <summary>
    /// Cleans every supported browser, general plus per-profile, then marks each
    /// touched Chromium profile's last exit as clean so "restore the last session"
    /// yields a clean start. Returns the files actually removed, for the report.
    /// </summary>
    public static IReadOnlyList<string> CleanAll(string localAppData, string roamingAppData) =>
        CleanAllDetailed(localAppData, roamingAppData).Deleted;

    /// <summary>
    /// Cleans every supported browser and reports, per file, whether it was removed or
    /// locked, so a restore file held by a running browser is reported instead of
    /// being quietly missed.
    /// </summary>
    public static Result CleanAllDetailed(string localAppData, string roamingAppData)
    {
        // The lists are shared through the record and filled in place; only ProfilesMarkedClean is
        // set at the end, because a positional record's int cannot be updated along the way.
        var result = new Result(new List<string>(), new List<string>(), 0);
        int marked = 0;

        foreach (BrowserInfo browser in BrowserCatalog.All)
        {
            // A browser with no ProfileRoot has nothing to clean under either AppData folder and
            // is skipped.
            if (browser.ProfileRoot is null)
                continue;

            if (browser.Engine == BrowserEngine.Chromium)
            {
                // Chromium user data lives under Local AppData and holds several profiles, so each
                // one is found and cleaned separately.
                marked += CleanChromiumUserData(Path.Combine(localAppData, browser.ProfileRoot), result);
            }
            else
            {
                // Firefox profiles live under Roaming AppData, and no exit flag is rewritten for
                // them, so they never add to the marked count.
                CleanFirefoxProfiles(Path.Combine(roamingAppData, browser.ProfileRoot), result);
            }
        }

        // These Opera roots are treated as a single profile directory rather than a user-data
        // root, so the Preferences check on subfolders does not apply to them.
        foreach (string operaRoot in BrowserCatalog.OperaRoamingRoots)
        {
            marked += CleanChromiumProfile(Path.Combine(roamingAppData, operaRoot), result);
        }

        // A with-expression copies the record; the copy still points at the same two lists.
        return result with { ProfilesMarkedClean = marked };
    }

    /// <summary>
    /// Walks a Chromium user-data directory's profile subdirectories. A directory
    /// counts as a profile when it contains the "Preferences" file, which avoids
    /// mistaking "System Profile" style folders for a browser profile.
    /// </summary>
    private static int CleanChromiumUserData(string userDataDir, Result result)
    {
        if (!Directory.Exists(userDataDir)) return 0;

        int marked = 0;
        foreach (string profileDir in SafeEnumerateDirectories(userDataDir))
        {
            if (File.Exists(Path.Combine(profileDir, "Preferences")))
                marked += CleanChromiumProfile(profileDir, result);
        }
        return marked;
    }

    /// <summary>Removes one Chromium profile's session files (and its Sessions/ folder), then marks the last exit clean.</summary>
    private static int CleanChromiumProfile(string profileDir, Result result)
    {
        // A missing profile returns 0 without attempting deletes, so absent browsers add nothing
        // to Failed.
        if (!Directory.Exists(profileDir)) return 0;

        string sessionsDir = Path.Combine(profileDir, "Sessions");
        if (Directory.Exists(sessionsDir))
        {
            foreach (string file in SafeEnumerateFiles(sessionsDir))
                TryDelete(file, result);
        }

        foreach (string name in ChromiumSessionFiles)
            TryDelete(Path.Combine(profileDir, name), result);

        // The exit flag is rewritten after the files are removed; counting happens only when
        // Preferences actually changed.
        return MarkChromiumExitedCleanly(profileDir) ? 1 : 0;
    }

    /// <summary>
    /// Chromium keeps the previous exit in the profile's Preferences file under
    /// "profile":{"exit_type":"Crashed","exited_cleanly":false}. On the next start a
    /// non-clean exit triggers session restore even after the session files are
    /// removed. Rewriting both fields makes the next start open the start page.
    /// </summary>
    public static bool MarkChromiumExitedCleanly(string profileDir)
    {
        string prefsPath = Path.Combine(profileDir, "Preferences");
        try
        {
            if (!File.Exists(prefsPath)) return false;

            string text = File.ReadAllText(prefsPath);
            // ExitType runs first and ExitedCleanly on its output. Any non-Normal exit_type, for
            // example "Crashed", becomes "Normal", and exited_cleanly false becomes true;
            // already-clean values do not match, so a clean file comes back unchanged.
            string updated = ExitedCleanly().Replace(
                ExitType().Replace(text, "\"exit_type\":\"Normal\""), "\"exited_cleanly\":true");

            // A Normal exit with exited_cleanly:true is the clean state - rewrite without
            // disturbing the rest of the file, and only report when something changed.
            if (updated == text) return false;

            // The text goes to a sibling file first and then replaces Preferences in one move, so
            // a failed write leaves the original file intact.
            string tempPath = prefsPath + ".scamescape";
            File.WriteAllText(tempPath, updated);
            File.Move(tempPath, prefsPath, overwrite: true);
            return true;
        }
        // A running browser may hold the file; leaving it is safer than corrupting it.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The negative lookahead stops an existing "Normal" value from matching, which keeps the
    /// unchanged-text check meaningful.
    /// </summary>
    [GeneratedRegex("\"exit_type\"\\s*:\\s*\"(?!Normal\")[^\"]*\"")]
    private static partial Regex ExitType();

    [GeneratedRegex("\"exited_cleanly\"\\s*:\\s*false")]
    private static partial Regex ExitedCleanly();

    /// <summary>Firefox keeps restore data directly in each profile folder (not under a User Data root).</summary>
    private static void CleanFirefoxProfiles(string profilesDir, Result result)
    {
        if (!Directory.Exists(profilesDir)) return;

        foreach (string profileDir in SafeEnumerateDirectories(profilesDir))
        {
            // Each subfolder is treated as a profile without any check; TryDelete returns early
            // when the file does not exist.
            TryDelete(Path.Combine(profileDir, "sessionstore.jsonlz4"), result);
            string backups = Path.Combine(profileDir, "sessionstore-backups");
            if (Directory.Exists(backups))
            {
                foreach (string file in SafeEnumerateFiles(backups))
                    TryDelete(file, result);
            }
        }
    }

    private static void TryDelete(string path, Result result)
    {
        try
        {
            // A file that is already gone counts as neither deleted nor failed.
            if (!File.Exists(path)) return;
            File.Delete(path);
            result.Deleted.Add(path);
        }
        // Typically the file is locked because the browser is running; that is the
        // normal case for the live-window scenario, so report rather than throw.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            result.Failed.Add(path);
        }
    }

    // Enumeration can throw if a directory vanished or permissions are partial; a
    // missed folder here is a browser we simply do not clean, not a reason to crash.
    private static IEnumerable<string> SafeEnumerateDirectories(string dir)
    {
        try
        {
            // Directories are read eagerly, so an error is caught here rather than surfacing later
            // during the caller's loop.
            return Directory.GetDirectories(dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    internal static IEnumerable<string> SafeEnumerateFiles(string dir)
    {
        try
        {
            // Like the directory list, this is read eagerly, so an unreadable folder simply yields
            // no files.
            return Directory.GetFiles(dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
