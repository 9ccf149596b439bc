/*
 * Drives the service's command handler through ServiceHarness one request at a time, then reads
 * back its status and store. The tests cover setting, changing and locking out the PIN, and saving
 * settings behind the PIN. They also cover trusting tools, activation and the helper view, and
 * turning network adapters off and on as recorded in the NetshState file. The last tests cover
 * stopping running tools, the escape, and the service program's own command-line verbs. Each test
 * builds a fresh harness and disposes it at the end.
 */
using ScamEscape.Core.Ipc;
using ScamEscape.Core.Settings;

namespace ScamEscape.Tests;

[Collection(nameof(ServiceHarness))]
public class CommandHandlerTests
{
    private const string Pin = ServiceHarness.Pin;

    [Fact]
    public async Task The_first_PIN_needs_none_and_a_new_one_needs_the_current()
    {
        using var service = new ServiceHarness();
        // The first setPin needs no current PIN, but the two-digit value is still refused.
        Assert.False((await service.Send(new() { Cmd = "setPin", NewPin = "12" })).Ok);
        await service.WithPin();
        Assert.True((await service.Status()).PinSet);

        // Once a PIN exists, setPin without the current PIN fails with the wrong-PIN message, and
        // after a change the old PIN stops working.
        var noPin = await service.Send(new() { Cmd = "setPin", NewPin = "1357" });
        Assert.Equal("That PIN isn't right.", noPin.Error);
        Assert.True((await service.Send(new() { Cmd = "setPin", Pin = Pin, NewPin = "1357" })).Ok);
        Assert.True((await service.Send(new() { Cmd = "verifyPin", Pin = "1357" })).Ok);
        Assert.Equal("That PIN isn't right.", (await service.Send(new() { Cmd = "verifyPin", Pin = Pin })).Error);
    }

    [Fact]
    public async Task Five_wrong_PINs_lock_every_PIN_out()
    {
        using var service = new ServiceHarness();
        // Before any PIN exists, verifyPin reports that fact instead of counting a wrong guess.
        Assert.Equal("No PIN has been set up yet.", (await service.Send(new() { Cmd = "verifyPin", Pin = "0000" })).Error);
        await service.WithPin();
        // Four wrong tries stay below the limit, and the right PIN that follows resets the count,
        // so the next loop needs all five wrong tries to reach the lockout.
        for (int i = 0; i < 4; i++)
            Assert.Equal("That PIN isn't right.", (await service.Send(new() { Cmd = "verifyPin", Pin = "0000" })).Error);
        // A right PIN in between starts the count again.
        Assert.True((await service.Send(new() { Cmd = "verifyPin", Pin = Pin })).Ok);
        for (int i = 0; i < 5; i++)
            Assert.Equal("That PIN isn't right.", (await service.Send(new() { Cmd = "verifyPin", Pin = "0000" })).Error);

        // Once locked out, even the right PIN is refused; the lockout also covers other
        // PIN-guarded commands such as allowExit and shows in status.
        const string lockedOut = "Too many wrong PINs. Please wait a few minutes and try again.";
        Assert.Equal(lockedOut, (await service.Send(new() { Cmd = "verifyPin", Pin = Pin })).Error);
        Assert.Equal(lockedOut, (await service.Send(new() { Cmd = "allowExit", Pin = Pin })).Error);
        Assert.True((await service.Status()).PinLockedOut);
    }

    [Fact]
    public async Task SaveSettings_saves_what_the_family_typed_behind_the_PIN()
    {
        using var service = new ServiceHarness();
        await service.WithPin();
        // The helper name is padded with spaces so the test can check that it is stored trimmed.
        SettingsUpdate update = new("Mum's PC", false, false, null, "Ctrl+Shift+F9", " Ann ", "+1 555 0100");

        // Each refusal here (no PIN, a relay address that is not HTTPS, a phone number with
        // letters) must leave the settings untouched, which the null helper name afterwards
        // confirms.
        Assert.Equal("That PIN isn't right.", (await service.Send(new() { Cmd = "saveSettings", Settings = update })).Error);
        Assert.Equal("The alert service address must start with https://",
            (await service.Send(new() { Cmd = "saveSettings", Pin = Pin, Settings = update with { RelayUrl = "http://relay" } })).Error);
        Assert.Contains("phone number",
            (await service.Send(new() { Cmd = "saveSettings", Pin = Pin, Settings = update with { HelperPhone = "555-CALL-NOW" } })).Error);
        Assert.Null((await service.Status()).HelperName);

        Assert.True((await service.Send(new() { Cmd = "saveSettings", Pin = Pin, Settings = update })).Ok);
        var status = await service.Status();
        Assert.Equal(("Mum's PC", false, false, "Ctrl+Shift+F9", "Ann", "+1 555 0100"),
            (status.PcNickname, status.CutInternetOnEscape, status.AlertsEnabled, status.AlternateHotkey, status.HelperName, status.HelperPhone));

        // Empty text clears a setting; a field left out keeps it.
        Assert.True((await service.Send(new() { Cmd = "saveSettings", Pin = Pin, Settings = new(null, null, null, null, "", "") })).Ok);
        // In that call the hotkey and helper name get empty text and are cleared, while the
        // nickname (null) and the phone (left to its parameter default) keep their saved values.
        status = await service.Status();
        Assert.Equal(("Mum's PC", null, "+1 555 0100"), (status.PcNickname, status.AlternateHotkey, status.HelperPhone));
        // Reading settings.json straight from disk shows that the clear was written out, not only
        // held in memory.
        Assert.Null(AppSettings.Load(Path.Combine(service.Folder.Path, "ScamEscape", "settings.json")).HelperName);
    }

    [Fact]
    public async Task Trusting_tools_activation_and_the_helper_view()
    {
        using var service = new ServiceHarness();
        // Without a PIN, trustTool and activate are refused, and a new computer starts out visible
        // to remote tools.
        Assert.Equal("Set up a family PIN first.", (await service.Send(new() { Cmd = "trustTool", ToolId = "anydesk" })).Error);
        Assert.Equal("Set up a family PIN first.", (await service.Send(new() { Cmd = "activate" })).Error);
        Assert.True((await service.Status()).VisibleToRemote);
        await service.WithPin();

        // Minutes 120 trusts the tool for about two hours, while 0 trusts it with no end, shown as
        // a null Until; the one-minute margin either side allows for time passing during the test.
        Assert.True((await service.Send(new() { Cmd = "trustTool", Pin = Pin, ToolId = "anydesk", Minutes = 120 })).Ok);
        Assert.True((await service.Send(new() { Cmd = "trustTool", Pin = Pin, ToolId = "rustdesk", Minutes = 0 })).Ok);
        Assert.Equal("Unknown program", (await service.Send(new() { Cmd = "trustTool", Pin = Pin, ToolId = "nosuch" })).Error);
        var trusted = (await service.Status()).TrustedTools;
        Assert.InRange(trusted.Single(t => t.ToolId == "anydesk").Until!.Value, DateTimeOffset.UtcNow.AddMinutes(119), DateTimeOffset.UtcNow.AddMinutes(121));
        Assert.Null(trusted.Single(t => t.ToolId == "rustdesk").Until);

        Assert.True((await service.Send(new() { Cmd = "untrustTool", Pin = Pin, ToolId = "rustdesk" })).Ok);
        Assert.Equal(["anydesk"], (await service.Status()).TrustedTools.Select(t => t.ToolId));
        // With a tool id, restoreTrustedTools refuses a tool that is not trusted now; without an
        // id it succeeds.
        Assert.Equal("Trust this program first.", (await service.Send(new() { Cmd = "restoreTrustedTools", Pin = Pin, ToolId = "rustdesk" })).Error);
        Assert.True((await service.Send(new() { Cmd = "restoreTrustedTools", Pin = Pin })).Ok);

        // Activation hides the computer from remote tools; helperView, which needs the PIN, shows
        // it again for about an hour, and endHelperView needs no PIN.
        Assert.True((await service.Send(new() { Cmd = "activate", Pin = Pin })).Ok);
        var status = await service.Status();
        Assert.True(status.Activated);
        Assert.False(status.VisibleToRemote);

        Assert.Equal("That PIN isn't right.", (await service.Send(new() { Cmd = "helperView" })).Error);
        Assert.True((await service.Send(new() { Cmd = "helperView", Pin = Pin })).Ok);
        status = await service.Status();
        Assert.True(status.VisibleToRemote);
        Assert.InRange(status.HelperViewUntil!.Value, DateTimeOffset.UtcNow.AddMinutes(59), DateTimeOffset.UtcNow.AddMinutes(61));
        Assert.True((await service.Send(new() { Cmd = "endHelperView" })).Ok);
        status = await service.Status();
        Assert.False(status.VisibleToRemote);
        Assert.Null(status.HelperViewUntil);

        Assert.True((await service.Send(new() { Cmd = "allowExit", Pin = Pin })).Ok);
    }

    [Fact]
    public async Task The_internet_goes_off_and_back_on_through_netsh()
    {
        using var service = new ServiceHarness();
        // networkOff answers with the number of adapters it turned off, as text, so this test
        // needs at least one adapter that is up.
        var off = await service.Send(new() { Cmd = "networkOff" });
        Assert.True(off.Ok);
        Assert.True(int.Parse(off.Message!) > 0, "this machine has an adapter that is up");
        Assert.True((await service.Status()).NetworkDisabledByUs);
        // Adapter changes are recorded in the harness's NetshState file, so disabled entries
        // appear there and are gone after networkOn, which reports the same count.
        Assert.Contains("=disabled", File.ReadAllText(service.NetshState));

        var on = await service.Send(new() { Cmd = "networkOn" });
        Assert.Equal(off.Message, on.Message);
        Assert.False((await service.Status()).NetworkDisabledByUs);
        Assert.DoesNotContain("=disabled", File.ReadAllText(service.NetshState));
    }

    [Fact]
    public async Task Turning_back_on_touches_only_the_adapters_the_service_turned_off()
    {
        using var service = new ServiceHarness();
        // Takes the first interface name after the two header lines of /proc/net/dev that is not
        // loopback, and records in the store that the service turned it off along with gone0,
        // which does not exist.
        string up = File.ReadAllLines("/proc/net/dev").Skip(2).Select(l => l.Split(':')[0].Trim()).First(n => n != "lo");
        service.Store.UpdateState(s => s with { DisabledAdapters = [up, "gone0"] });

        var on = await service.Send(new() { Cmd = "networkOn" });
        // networkOn re-enables only the adapters listed in the store; the real one succeeds and
        // leaves the list, while the missing one stays listed and is counted in the error.
        Assert.Equal("1 network adapter(s) could not be turned back on.", on.Error);
        Assert.Equal(["gone0"], service.Store.State.DisabledAdapters);
        Assert.Equal([up + "=enabled"], File.ReadAllLines(service.NetshState));
    }

    [Fact]
    public async Task StopRemoteTools_and_the_escape_end_a_running_tool()
    {
        using var service = new ServiceHarness();
        // stopRemoteTools ends the running process that carries a catalogued name and reports that
        // name.
        using (var anyDesk = new FakeTool("AnyDesk"))
        {
            var stop = await service.Send(new() { Cmd = "stopRemoteTools" });
            Assert.Equal("AnyDesk", stop.Message);
            Assert.True(anyDesk.Process.HasExited);
        }

        using var again = new FakeTool("AnyDesk");
        // The escape also stops the tool, reports NotSetUp for alerts (nothing in this test
        // configures them) and turns the network off, leaving adapters listed in the store.
        var escape = (await service.Send(new() { Cmd = "escape" })).Escape!;
        Assert.True(again.Process.HasExited);
        Assert.Equal(["AnyDesk"], escape.ToolsStopped);
        Assert.Equal(AlertReport.NotSetUp, escape.Alerts!.Outcome);
        Assert.True(escape.NetworkOff);
        Assert.True(service.Store.State.DisabledAdapters.Count > 0);
    }

    [Fact]
    public async Task The_verbs_check_the_PIN_and_turn_the_internet_back_on()
    {
        using var service = new ServiceHarness();
        // Finds the service assembly among those this test assembly references and invokes its
        // entry point in this process; Run returns the exit code.
        var main = typeof(ServiceHarness).Assembly.GetReferencedAssemblies()
            .Select(System.Reflection.Assembly.Load).Single(a => a.GetName().Name == "ScamEscape.Service").EntryPoint!;
        int Run(params string[] args) => (int)main.Invoke(null, [args])!;

        // verify-pin exits 0 with any PIN while none is set, and exits 1 with a wrong PIN or with
        // no PIN argument.
        Assert.Equal(0, Run("verify-pin", "1111"));   // no PIN set yet
        await service.WithPin();
        Assert.Equal(0, Run("verify-pin", Pin));
        Assert.Equal(1, Run("verify-pin", "1111"));
        Assert.Equal(1, Run("verify-pin"));
        Assert.Equal(0, Run("restore-services"));

        // After the harness turns adapters off, network-on must leave a newly created
        // ProtectionStore showing no disabled adapters.
        service.Network.TurnOff();
        Assert.Equal(0, Run("network-on"));
        Assert.False(new ScamEscape.Service.ProtectionStore().State.DisabledAdapters.Count > 0);
    }
}
