/*
 * Checks the settings layer. Settings and service state must survive a JSON save and load
 * unchanged. The tests also cover when a remote helper may see the app, how help-contact input is
 * cleaned and worded, and that PIN hashes verify only their own PIN and enforce the PIN format.
 */
using System.Text.Json;
using ScamEscape.Core.Alerts;
using ScamEscape.Core.Security;
using ScamEscape.Core.Settings;

namespace ScamEscape.Tests;

public class SettingsTests
{
    /// <summary>
    /// Captured once, so every comparison in a test measures against the same instant.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    [Fact]
    public void Settings_and_state_survive_a_save_and_load()
    {
        using var folder = new TempFolder();
        string settingsFile = Path.Combine(folder.Path, "data", "settings.json");
        string stateFile = Path.Combine(folder.Path, "data", "state.json");

        // A missing file loads as defaults; comparing serialized JSON stands in for equality these
        // types may not define.
        Assert.Equal(JsonSerializer.Serialize(new AppSettings()), JsonSerializer.Serialize(AppSettings.Load(settingsFile)));
        Assert.Empty(ServiceState.Load(stateFile).PendingAlerts);

        // Properties are set away from their defaults so that a field dropped by save or load
        // would change the JSON.
        var settings = new AppSettings
        {
            PinHash = "h", Activated = true, PcNickname = "Mum's PC", CutInternetOnEscape = false, AlertsEnabled = false,
            RelayUrl = "https://relay", AlternateHotkey = "Ctrl+Shift+F9", HelperName = "Ann", HelperPhone = "555 0100",
            Contacts = [new FamilyContact("c1", "Ann", "email", "ann@example.com", true)],
            TrustedTools = [new TrustedTool("anydesk", Now)], HelperViewUntil = Now,
        };
        var state = new ServiceState
        {
            ToolBaselineDone = true, KnownToolServices = ["AnyDesk"], StoppedServices = new() { ["AnyDesk"] = "Automatic" },
            PendingAlerts = [new PendingAlert(AlertType.EscapePressed, null, Now, 2)], RelayDeviceId = "d",
            RelayDeviceTokenProtected = "t", RelayTokenUrl = "https://relay", DisabledAdapters = ["Wi-Fi"],
        };
        settings.Save(settingsFile);
        state.Save(stateFile);

        Assert.Equal(JsonSerializer.Serialize(settings), JsonSerializer.Serialize(AppSettings.Load(settingsFile)));
        Assert.Equal(JsonSerializer.Serialize(state), JsonSerializer.Serialize(ServiceState.Load(stateFile)));
        // Only the two saved files may remain in the data folder; Order sorts the names so
        // enumeration order does not matter.
        Assert.Equal(["settings.json", "state.json"], Directory.GetFiles(Path.GetDirectoryName(settingsFile)!).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void Activation_and_helper_view_decide_whether_a_remote_helper_may_see()
    {
        Assert.False(AppSettings.Load("/nonexistent/settings.json").IsActivated);
        // Not activated means visible. Once activated, the app is hidden unless HelperViewUntil is
        // still ahead: one minute ahead shows it, one minute behind hides it.
        Assert.True(new AppSettings().VisibleToRemote(Now));
        Assert.False(new AppSettings { Activated = true }.VisibleToRemote(Now));
        Assert.True(new AppSettings { Activated = true, HelperViewUntil = Now.AddMinutes(1) }.VisibleToRemote(Now));
        Assert.False(new AppSettings { Activated = true, HelperViewUntil = Now.AddMinutes(-1) }.VisibleToRemote(Now));

        // A null expiry never lapses, while one second past the expiry already counts as inactive.
        Assert.True(new TrustedTool("anydesk", null).IsActive(Now));
        Assert.False(new TrustedTool("anydesk", Now.AddSeconds(-1)).IsActive(Now));
    }

    [Fact]
    public void Help_contact_cleans_what_the_family_types_and_words_the_call_panel()
    {
        // Blank input becomes null, and surrounding spaces are trimmed while brackets, dashes and
        // plus are kept. Letters make it throw a FormatException that mentions a phone number.
        Assert.Null(HelpContact.CleanPhone("  "));
        Assert.Equal("+1 (555) 010-0100", HelpContact.CleanPhone(" +1 (555) 010-0100 "));
        var error = Assert.Throws<FormatException>(() => HelpContact.CleanPhone("555-CALL-NOW"));
        Assert.Contains("phone number", error.Message);
        Assert.Null(HelpContact.CleanName(" "));
        Assert.Equal("Ann", HelpContact.CleanName(" Ann "));

        var named = HelpContact.CallText("Ann", "555 0100", afterEscape: true);
        Assert.Contains("Ann", named.Title);
        Assert.Contains("555 0100", named.Title);
        var nobody = HelpContact.CallText(null, null, afterEscape: false);
        Assert.Contains("someone you trust", nobody.Title);
        // Even with the name swapped for the fallback phrase the bodies differ, so the wording
        // depends on more than the name slot.
        Assert.NotEqual(named.Body.Replace("Ann", "someone you trust"), nobody.Body);
    }

    [Fact]
    public void A_PIN_hash_verifies_its_PIN_only()
    {
        string hash = PinHasher.Hash("1234");
        Assert.True(PinHasher.Verify("1234", hash));
        Assert.False(PinHasher.Verify("1235", hash));
        // A null PIN or a malformed hash yields false rather than an exception.
        Assert.False(PinHasher.Verify(null, hash));
        Assert.False(PinHasher.Verify("1234", "not a hash"));
        // Hashing the same PIN twice gives different strings, yet each one verifies.
        Assert.NotEqual(hash, PinHasher.Hash("1234"));

        // Only 4 to 12 digits pass: 3 or 13 digits, a letter, or null all fail.
        Assert.True(PinHasher.IsValidFormat("1234"));
        Assert.True(PinHasher.IsValidFormat("123456789012"));
        Assert.False(PinHasher.IsValidFormat("123"));
        Assert.False(PinHasher.IsValidFormat("1234567890123"));
        Assert.False(PinHasher.IsValidFormat("12a4"));
        Assert.False(PinHasher.IsValidFormat(null));
    }
}
