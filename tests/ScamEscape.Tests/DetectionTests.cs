/*
 * Tests how running remote-control programs are found and rated. RemoteToolScanner finds
 * processes, and ToObservations turns the results into observations. RemoteSessionAssessor
 * combines the observations with an injected-input flag, a Remote Desktop flag and the trusted
 * tool ids to give a level such as Watch or Active, or the shared Clear result. The catalog tests
 * check matching by program name, install path, service name and command line, and which tools are
 * returned only when related transports are included.
 */
using ScamEscape.Core.Catalog;
using ScamEscape.Core.Detection;

namespace ScamEscape.Tests;

public class DetectionTests
{
    private static readonly RemoteToolCatalog Catalog = RemoteToolCatalog.LoadEmbedded();
    private static readonly HashSet<string> NoneTrusted = [];

    /// <summary>
    /// Builds an observation for a catalog id: connected marks a tool with a connection, and live
    /// marks one with a session process running in a user session.
    /// </summary>
    private static ToolObservation Seen(string id, bool connected = false, bool live = false) =>
        new(Catalog.GetById(id)!, connected, live);

    [Fact]
    public void A_running_catalogued_program_is_seen_and_rated()
    {
        // Starts a sleeping process named like a catalogued tool.
        using var anyDesk = new FakeTool("AnyDesk");

        var found = new RemoteToolScanner(Catalog).Scan();
        // Only the process with this test's own pid is kept, so other programs running on the
        // machine cannot change the result.
        var observations = RemoteToolScanner.ToObservations(found.Where(f => f.Pid == anyDesk.Process.Id));

        // A running tool without a connection rates Watch; passing its id as trusted makes
        // AllTrusted true.
        var watch = RemoteSessionAssessor.Assess(observations, false, false, NoneTrusted);
        Assert.Equal(RemoteLevel.Watch, watch.Level);
        Assert.Equal("AnyDesk", watch.ToolList);
        Assert.False(watch.AllTrusted);
        Assert.True(RemoteSessionAssessor.Assess(observations, false, false, new HashSet<string> { "anydesk" }).AllTrusted);
    }

    [Fact]
    public void Connected_tools_are_active_only_when_always_active_or_driven_remotely()
    {
        // For this tool, a connection alone is Watch and becomes Active only with injected input,
        // while the tool on the third line is Active on connection alone.
        Assert.Equal(RemoteLevel.Watch, RemoteSessionAssessor.Assess([Seen("anydesk", connected: true)], false, false, NoneTrusted).Level);
        Assert.Equal(RemoteLevel.Active, RemoteSessionAssessor.Assess([Seen("anydesk", connected: true)], true, false, NoneTrusted).Level);
        Assert.Equal(RemoteLevel.Active, RemoteSessionAssessor.Assess([Seen("quickassist", connected: true)], false, false, NoneTrusted).Level);
        // Injected input without a connection is not someone connected through the tool.
        Assert.Equal(RemoteLevel.Watch, RemoteSessionAssessor.Assess([Seen("anydesk")], true, false, NoneTrusted).Level);

        // A tool with session processes is active only while one of them runs in a user session.
        Assert.Equal(RemoteLevel.Watch, RemoteSessionAssessor.Assess([Seen("teamviewer", connected: true)], true, false, NoneTrusted).Level);
        // For a tool with session processes, connection and input are not enough, but a live
        // session process alone makes it Active.
        Assert.Equal(RemoteLevel.Active, RemoteSessionAssessor.Assess([Seen("teamviewer", live: true)], false, false, NoneTrusted).Level);
    }

    [Fact]
    public void Remote_Desktop_alone_is_active_and_hides_idle_tools()
    {
        // A Remote Desktop session is Active by itself, and the idle tool beside it drops out,
        // leaving only the Remote Desktop id and its display name.
        var rdp = RemoteSessionAssessor.Assess([Seen("anydesk")], false, true, NoneTrusted);
        Assert.Equal(RemoteLevel.Active, rdp.Level);
        Assert.Equal([RemoteSessionAssessor.RdpToolId], rdp.ToolIds);
        Assert.Equal("Remote Desktop", rdp.ToolList);
        // With no observations and no flags, the assessor returns the shared Clear instance
        // itself, not an equal copy.
        Assert.Same(RemoteAssessment.Clear, RemoteSessionAssessor.Assess([], false, false, NoneTrusted));
    }

    [Fact]
    public void Catalog_matches_names_services_and_paths()
    {
        // Program names match regardless of case and the .exe ending; a launcher with a generic
        // name is matched by its install folder.
        Assert.Equal("anydesk", Catalog.MatchProgram("ANYDESK.EXE", null, false)?.Id);
        Assert.Equal("screenconnect", Catalog.MatchProgram("launcher", @"C:\Program Files (x86)\ScreenConnect Client (ab12)\launcher.exe", false)?.Id);
        // Related transports count only when asked for.
        Assert.Null(Catalog.MatchProgram("winvnc", null, included: false));
        // Some transports are catalogued but returned only when included is true.
        Assert.Equal("vnc", Catalog.MatchProgram("winvnc", null, included: true)?.Id);

        // A generic service name still matches when its command line runs a catalogued program,
        // and an ordinary system service matches nothing even with included set.
        Assert.Equal("rustdesk", Catalog.MatchServiceFull("RustDesk", null, null, included: false)?.Id);
        Assert.Equal("screenconnect", Catalog.MatchServiceFull("ScreenConnect Client (ab12)", "ScreenConnect Client (ab12)",
            "\"C:\\Program Files (x86)\\ScreenConnect Client (ab12)\\ScreenConnect.ClientService.exe\" \"?e=Access\"", included: false)?.Id);
        Assert.Equal("anydesk", Catalog.MatchServiceFull("Helper", "Helper", @"C:\Tools\AnyDesk.exe --service", included: false)?.Id);
        Assert.Null(Catalog.MatchServiceFull("Spooler", "Print Spooler", @"C:\Windows\System32\spoolsv.exe", included: true));

        // IsSessionProcess recognises the tool's session program name and rejects its main program
        // name.
        Assert.True(RemoteToolCatalog.IsSessionProcess(Catalog.GetById("teamviewer")!, "teamviewer_desktop.exe"));
        Assert.False(RemoteToolCatalog.IsSessionProcess(Catalog.GetById("teamviewer")!, "TeamViewer"));
    }
}
