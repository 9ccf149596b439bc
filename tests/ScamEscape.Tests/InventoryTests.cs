/*
 * Checks RemoteToolInventory.ScanThisComputer and Describe with HOME pointed at a fresh folder by
 * HomeFolder. The scan test first expects no report for two tools. It then plants a program file
 * in Downloads, one tool's data folder under application data, and a running process. It checks
 * that each lands in the right report with its worded finding. HomeFolder swaps HOME and clears
 * the XDG variables for the test, then restores HOME afterwards.
 */
using ScamEscape.Core.Catalog;
using ScamEscape.Core.Inventory;

namespace ScamEscape.Tests;

/// <summary>Changes HOME, so it runs alone.</summary>
[Collection(nameof(HomeFolder))]
public class InventoryTests
{
    [Fact]
    public void Check_this_computer_reports_running_programs_downloads_and_data_folders()
    {
        using var home = new HomeFolder();
        var inventory = new RemoteToolInventory(RemoteToolCatalog.LoadEmbedded());
        // Before anything is planted neither tool may be reported, so the findings below come only
        // from this test's files and process.
        Assert.DoesNotContain(inventory.ScanThisComputer(), r => r.Tool.Id is "anydesk" or "rustdesk");

        string download = home.Folder.File(Path.Combine("Downloads", "AnyDesk.exe"));
        home.Folder.File(Path.Combine("Downloads", "notes.txt"));
        // ApplicationData is resolved after HOME has changed, so it lies inside the temporary
        // home; the Create option makes the folder exist.
        string rustDesk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "RustDesk");
        Directory.CreateDirectory(rustDesk);
        using var running = new FakeTool("AnyDesk");

        var reports = inventory.ScanThisComputer();

        // The running process and the downloaded file merge into one report, and notes.txt is not
        // listed among its files.
        var anyDesk = Assert.Single(reports, r => r.Tool.Id == "anydesk");
        Assert.True(anyDesk.IsRunning);
        Assert.Equal([download], anyDesk.Files);
        Assert.Equal(["Running right now", "Program file in your Downloads: " + download],
            anyDesk.Findings.Select(RemoteToolInventory.Describe));
        var rust = Assert.Single(reports, r => r.Tool.Id == "rustdesk");
        Assert.Equal([new Finding(FindingKind.DataFolderFound, rustDesk)], rust.Findings);
        Assert.Contains(rustDesk, RemoteToolInventory.Describe(rust.Findings[0]));
    }

    [Fact]
    public void Describe_words_each_finding()
    {
        Assert.Equal("Installed as a Windows service (AnyDesk)", RemoteToolInventory.Describe(new(FindingKind.WindowsService, "AnyDesk")));
        Assert.Equal("Listed in installed apps as AnyDesk 9", RemoteToolInventory.Describe(new(FindingKind.InstalledProgram, "AnyDesk 9")));
        Assert.Equal("Set to start with Windows", RemoteToolInventory.Describe(new(FindingKind.StartsWithWindows, "AnyDesk")));
        // Only the start of a file finding's wording is checked here.
        Assert.StartsWith("Program file on your Desktop", RemoteToolInventory.Describe(new(FindingKind.FileOnComputer, "/elsewhere/AnyDesk.exe")));
    }
}

/// <summary>Points HOME (and so every per-user folder) at a fresh folder for one test.</summary>
[CollectionDefinition(nameof(HomeFolder), DisableParallelization = true)]
public sealed class HomeFolder : IDisposable
{
    /// <summary>
    /// HOME as it was before the test, put back on Dispose, or null if it was unset.
    /// </summary>
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    public TempFolder Folder { get; } = new();

    public HomeFolder()
    {
        Environment.SetEnvironmentVariable("HOME", Folder.Path);
        // Clearing these variables makes the per-user folders follow the new HOME instead of any
        // earlier setting.
        foreach (var name in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME", "XDG_DESKTOP_DIR" })
            Environment.SetEnvironmentVariable(name, null);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _home);
        Folder.Dispose();
    }
}
