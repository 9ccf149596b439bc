/*
 * Tests session-file cleaning and name matching against temporary folders laid out like per-user
 * local and roaming application data. The first test builds browser profiles, some with a crashed
 * Preferences file. It runs SessionFileCleaner twice and checks which files are deleted, which
 * stay, and how many profiles are rewritten to a clean exit. The second test checks process-name
 * and window-title matching against the embedded lists.
 */
using ScamEscape.Core.Browsers;

namespace ScamEscape.Tests;

public class BrowserCleaningTests
{
    /// <summary>
    /// Preferences content of a browser that did not shut down cleanly; the trailing field shows
    /// that the rewrite keeps unrelated JSON as it was.
    /// </summary>
    private const string Crashed = "{\"profile\":{\"exit_type\":\"Crashed\",\"exited_cleanly\":false},\"x\":1}";

    [Fact]
    public void CleanAllDetailed_removes_every_restore_file_and_marks_profiles_clean()
    {
        using var local = new TempFolder();
        using var roaming = new TempFolder();
        string chrome = Path.Combine("Google", "Chrome", "User Data", "Default");
        string chromePrefs = local.File(Path.Combine(chrome, "Preferences"), Crashed);
        string[] restore =
        [
            local.File(Path.Combine(chrome, "Current Session")),
            local.File(Path.Combine(chrome, "Sessions", "Session_1")),
            local.File(Path.Combine("Microsoft", "Edge", "User Data", "Profile 1", "Last Tabs")),
            roaming.File(Path.Combine("Mozilla", "Firefox", "Profiles", "a.default", "sessionstore.jsonlz4")),
            roaming.File(Path.Combine("Mozilla", "Firefox", "Profiles", "a.default", "sessionstore-backups", "recovery.jsonlz4")),
            roaming.File(Path.Combine("Opera Software", "Opera Stable", "Current Tabs")),
        ];
        // These two Preferences files and the first profile's make three profiles, the count
        // ProfilesMarkedClean must reach; the roaming profile holding sessionstore files has no
        // Preferences file and is not counted.
        local.File(Path.Combine("Microsoft", "Edge", "User Data", "Profile 1", "Preferences"), Crashed);
        roaming.File(Path.Combine("Opera Software", "Opera Stable", "Preferences"), Crashed);
        // History, bookmarks and the places database sit beside restore files and must survive the
        // clean.
        string[] kept =
        [
            local.File(Path.Combine(chrome, "History")),
            local.File(Path.Combine(chrome, "Bookmarks")),
            roaming.File(Path.Combine("Mozilla", "Firefox", "Profiles", "a.default", "places.sqlite")),
        ];
        // A folder without Preferences is no profile ("System Profile"), and is left alone.
        string notProfile = local.File(Path.Combine("Google", "Chrome", "User Data", "System Profile", "Current Session"));

        var result = SessionFileCleaner.CleanAllDetailed(local.Path, roaming.Path);

        // Both sides are ordered so the comparison does not depend on the order in which the
        // cleaner walks the folders.
        Assert.Equal(restore.Order(), result.Deleted.Order());
        Assert.Empty(result.Failed);
        Assert.Equal(3, result.ProfilesMarkedClean);
        Assert.All(restore, f => Assert.False(File.Exists(f)));
        Assert.All(kept.Append(notProfile), f => Assert.True(File.Exists(f)));
        Assert.Equal("{\"profile\":{\"exit_type\":\"Normal\",\"exited_cleanly\":true},\"x\":1}", File.ReadAllText(chromePrefs));

        // A second pass finds nothing left to do.
        var again = SessionFileCleaner.CleanAllDetailed(local.Path, roaming.Path);
        // On the second pass the restore files are gone and the Preferences files already read
        // clean, so nothing is deleted or counted and a repeated run changes nothing.
        Assert.Empty(again.Deleted);
        Assert.Equal(0, again.ProfilesMarkedClean);
    }

    [Fact]
    public void Browsers_and_bank_pages_are_recognised_by_name()
    {
        Assert.Equal("Microsoft Edge", BrowserCatalog.MatchProcess("MSEDGE.exe")?.Name);
        Assert.Null(BrowserCatalog.MatchProcess("notepad"));

        var sites = SensitiveSiteMatcher.LoadEmbedded();
        Assert.True(sites.IsSensitive("Chase Online - Sign in - Google Chrome"));
        Assert.True(sites.IsSensitive("Log in to your PayPal account — Mozilla Firefox"));
        // A title that holds a listed name only inside a longer word must not match, and an empty
        // title matches nothing.
        Assert.False(sites.IsSensitive("Purchase history - Google Chrome"));
        Assert.False(sites.IsSensitive(""));
    }
}
