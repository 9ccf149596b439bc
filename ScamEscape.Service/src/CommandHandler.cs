/*
 * Dispatches each admin-UI request by its command to a handler that checks input and then either
 * writes settings or calls the stopper, network controller, relay or tray watchdog. Protected
 * changes call PinGuard.Authorize first, and a non-null result is returned as the failure.
 * Settings are only changed through ProtectionStore.UpdateSettings with a `with` copy of the
 * current record. Escape runs in a fixed order: stop remote tools, alert the family within a
 * deadline, then cut the internet if the setting asks for it, and each step catches its own
 * failure so the later steps still run. Status is built from the store, relay, install watcher,
 * PIN guard and stopper, with contact addresses masked.
 */
using System.Reflection;
using Microsoft.Extensions.Logging;
using ScamEscape.Core.Alerts;
using ScamEscape.Core.Catalog;
using ScamEscape.Core.Detection;
using ScamEscape.Core.Ipc;
using ScamEscape.Core.Security;
using ScamEscape.Core.Settings;

namespace ScamEscape.Service;

/// <summary>Handles requests from the admin UI. Setting changes first check
/// the family PIN. Escape needs no PIN: pressing it is the whole point.</summary>
public sealed class CommandHandler
{
    /// <summary>
    /// Time budget handed to the relay when the escape alert is delivered, used by both Escape and
    /// EscapeAlerts.
    /// </summary>
    public static readonly TimeSpan FamilyAlertDeadline = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Takes the running assembly's informational version and keeps only the text before the first
    /// '+', so "2.1.0+abc" becomes "2.1.0"; if the attribute is absent, "2.0.0" is used.
    /// </summary>
    static readonly string Version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
        ?.InformationalVersion?.Split('+')[0] ?? "2.0.0";

    /// <summary>
    /// Every collaborator comes from the constructor and is never reassigned; the handler keeps no
    /// state of its own between requests.
    /// </summary>
    readonly ProtectionStore store;
    readonly PinGuard pins;
    readonly RemoteToolCatalog catalog;
    readonly RemoteToolStopper stopper;
    readonly NetworkController network;
    readonly RelayClient relay;
    readonly ToolInstallWatcher installs;
    readonly TrayWatchdog watchdog;
    readonly AlertRetryService alertRetry;
    readonly ILogger<CommandHandler> log;

    public CommandHandler(ProtectionStore store, PinGuard pins, RemoteToolCatalog catalog, RemoteToolStopper stopper,
        NetworkController network, RelayClient relay, ToolInstallWatcher installs, TrayWatchdog watchdog, AlertRetryService alertRetry, ILogger<CommandHandler> log)
    {
        this.store = store; this.pins = pins; this.catalog = catalog; this.stopper = stopper;
        this.network = network; this.relay = relay; this.installs = installs; this.watchdog = watchdog; this.alertRetry = alertRetry; this.log = log;
    }

    /// <summary>
    /// Rejected or unknown input comes back as a failed IpcResponse rather than an exception.
    /// clientSession is read only by AllowExit, and ct is passed on to the relay and escape calls.
    /// </summary>
    public async Task<IpcResponse> HandleAsync(IpcRequest r, int clientSession, CancellationToken ct)
    {
        switch (r.Cmd)
        {
            case IpcCommands.Status:
                return new IpcResponse { Ok = true, Status = BuildStatus() };

            // Escape needs no PIN; the result carries the stopped tools, whether the network is
            // off, and the alert report.
            case IpcCommands.Escape:
                return new IpcResponse { Ok = true, Escape = await EscapeAsync(ct) };

            case IpcCommands.EscapeAlerts:   // only tells the family; nothing is stopped
            {
                log.LogWarning("ESCAPE: telling the family");
                var report = await relay.DeliverEverythingAsync(AlertType.EscapePressed, FamilyAlertDeadline, ct);
                return new IpcResponse { Ok = true, Alerts = report };
            }

            case IpcCommands.SaveSettings:
            {
                var pinError = pins.Authorize(r.Pin);   // nobody switches ScamEscape off while a scammer's watching
                if (pinError != null) return IpcResponse.Fail(pinError);
                // A missing Settings payload is only reported after the PIN check, so a wrong PIN
                // is always reported first.
                if (r.Settings is not { } u) return IpcResponse.Fail("Nothing to save");
                if (!string.IsNullOrEmpty(u.RelayUrl) &&
                    (!Uri.TryCreate(u.RelayUrl, UriKind.Absolute, out var relayUri) || relayUri.Scheme != Uri.UriSchemeHttps))
                    return IpcResponse.Fail("The alert service address must start with https://");
                string? helperPhone;
                // CleanPhone reports a bad number with a FormatException, whose message goes back
                // to the UI; this runs before any write, so a bad phone number leaves every
                // setting unchanged.
                try { helperPhone = HelpContact.CleanPhone(u.HelperPhone); }
                catch (FormatException ex) { return IpcResponse.Fail(ex.Message); }
                // Merge rule: a null field keeps the stored value; for RelayUrl and
                // AlternateHotkey an empty string clears it to null; a blank nickname keeps the
                // old one, and any other nickname is trimmed. Example: RelayUrl null keeps the old
                // address, RelayUrl "" stores null. HelperPhone uses the value cleaned above.
                store.UpdateSettings(s => s with
                {
                    PcNickname = string.IsNullOrWhiteSpace(u.PcNickname) ? s.PcNickname : u.PcNickname.Trim(),
                    CutInternetOnEscape = u.CutInternetOnEscape ?? s.CutInternetOnEscape,
                    AlertsEnabled = u.AlertsEnabled ?? s.AlertsEnabled,
                    RelayUrl = u.RelayUrl == null ? s.RelayUrl : (u.RelayUrl.Length == 0 ? null : u.RelayUrl),
                    AlternateHotkey = u.AlternateHotkey == null ? s.AlternateHotkey : (u.AlternateHotkey.Length == 0 ? null : u.AlternateHotkey),
                    HelperName = u.HelperName == null ? s.HelperName : HelpContact.CleanName(u.HelperName),
                    HelperPhone = u.HelperPhone == null ? s.HelperPhone : helperPhone,
                });
                return IpcResponse.Success("Settings saved.");
            }

            case IpcCommands.AddContact:
            {
                var pinError = pins.Authorize(r.Pin);
                if (pinError != null) return IpcResponse.Fail(pinError);
                // Kind must be exactly "email" or "sms"; the match is case-sensitive, so "Email"
                // is refused.
                if (string.IsNullOrWhiteSpace(r.Name) || string.IsNullOrWhiteSpace(r.Address) || r.Kind is not ("email" or "sms"))
                    return IpcResponse.Fail("Please fill in a name and an email address or mobile number.");
                // Name and address are trimmed before they reach the relay; on success the new
                // contact's Id goes back in the response.
                var (contact, error) = await relay.AddContactAsync(r.Name.Trim(), r.Kind, r.Address.Trim(), ct);
                return error == null ? IpcResponse.Success(contact.Id) : IpcResponse.Fail(error);
            }

            case IpcCommands.VerifyContact:
            {
                var pinError = pins.Authorize(r.Pin);
                if (pinError != null) return IpcResponse.Fail(pinError);
                if (r.ContactId == null || string.IsNullOrWhiteSpace(r.Code))
                    return IpcResponse.Fail("Please type the code that was sent.");
                // The code is trimmed, so stray spaces typed around it don't cause a mismatch.
                var error = await relay.VerifyContactAsync(r.ContactId, r.Code.Trim(), ct);
                return error == null ? IpcResponse.Success() : IpcResponse.Fail(error);
            }

            case IpcCommands.RemoveContact:
            {
                var pinError = pins.Authorize(r.Pin);
                if (pinError != null) return IpcResponse.Fail(pinError);
                if (r.ContactId == null) return IpcResponse.Fail("Which contact?");
                var error = await relay.RemoveContactAsync(r.ContactId, ct);
                return error == null ? IpcResponse.Success() : IpcResponse.Fail(error);
            }

            case IpcCommands.Activate:
            {
                // A PIN must already exist; this is checked before Authorize, so the UI gets a
                // setup hint instead of a PIN error.
                if (store.Settings.PinHash == null) return IpcResponse.Fail("Set up a family PIN first.");
                var pinError = pins.Authorize(r.Pin);
                if (pinError != null) return IpcResponse.Fail(pinError);
                // Activating also clears any open helper-view window.
                store.UpdateSettings(s => s with { Activated = true, HelperViewUntil = null });
                log.LogWarning("ScamEscape activated: hidden from remote-control programs, all protection on");
                return IpcResponse.Success();
            }

            case IpcCommands.HelperView:   // the family lets a remote helper see ScamEscape for a while
            {
                // Before activation this succeeds without a PIN and changes nothing.
                if (!store.Settings.IsActivated) return IpcResponse.Success();
                var pinError = pins.Authorize(r.Pin);
                if (pinError != null) return IpcResponse.Fail(pinError);
                // The window runs for AppSettings.HelperViewLength, measured in UTC from now.
                var until = DateTimeOffset.UtcNow + AppSettings.HelperViewLength;
                store.UpdateSettings(s => s with { HelperViewUntil = until });
                log.LogWarning("Family let a remote helper see ScamEscape until {Until}", until.ToString("u"));
                return IpcResponse.Success();
            }

            case IpcCommands.EndHelperView:
            {
                // Ending the window needs no PIN, and the store is only written when a window is
                // actually set.
                if (store.Settings.HelperViewUntil is { })
                {
                    store.UpdateSettings(s => s with { HelperViewUntil = null });
                    log.LogInformation("Hidden from remote helpers again");
                }
                return IpcResponse.Success();
            }

            case IpcCommands.TrustTool:      // "I'm using this remote helper today" — PIN
            {
                var pinError = pins.Authorize(r.Pin);
                if (pinError != null) return IpcResponse.Fail(pinError);
                if (store.Settings.PinHash == null) return IpcResponse.Fail("Set up a family PIN first.");
                // The id must be a catalog entry or the Remote Desktop id defined by
                // RemoteSessionAssessor.
                if (r.ToolId == null || (catalog.GetById(r.ToolId) == null && r.ToolId != RemoteSessionAssessor.RdpToolId))
                    return IpcResponse.Fail("Unknown program");
                // Null or 0 minutes means trust with no end; negative values and anything over a
                // year (525,600 minutes) are refused. Example: 90 minutes gives an expiry 90
                // minutes from now in UTC.
                if (r.Minutes is < 0 or > 60 * 24 * 365) return IpcResponse.Fail("Pick a shorter time.");
                var until = r.Minutes is > 0 ? DateTimeOffset.UtcNow.AddMinutes(r.Minutes.Value) : (DateTimeOffset?)null;
                // Any earlier entry for the same tool is dropped before the new one is appended,
                // so this path leaves at most one trust entry per tool.
                store.UpdateSettings(s => s with
                {
                    TrustedTools = s.TrustedTools.Where(t => t.ToolId != r.ToolId)
                        .Append(new TrustedTool(r.ToolId, until)).ToList(),
                });
                // The Remote Desktop id has no catalog entry, so nothing is restored for it here.
                var known = catalog.GetById(r.ToolId);
                if (known != null) stopper.Restore(known);   // bring it back now
                log.LogInformation("Family trusted {Tool} until {Until}", r.ToolId, until?.ToString("u") ?? "always");
                return IpcResponse.Success();
            }

            case IpcCommands.UntrustTool:
            {
                var pinError = pins.Authorize(r.Pin);
                if (pinError != null) return IpcResponse.Fail(pinError);
                // An id with no trust entry leaves the list as it was and still reports success.
                store.UpdateSettings(s => s with { TrustedTools = s.TrustedTools.Where(t => t.ToolId != r.ToolId).ToList() });
                return IpcResponse.Success();
            }

            case IpcCommands.RestoreTrustedTools:   // put back anything that was switched off while it was trusted
            {
                if (store.Settings.PinHash == null) return IpcResponse.Fail("Set up a family PIN first.");
                var pinError = pins.Authorize(r.Pin);
                if (pinError != null) return IpcResponse.Fail(pinError);
                var trusted = store.ActiveTrustedToolIds();
                // A named tool must be trusted right now; a null ToolId means every trusted tool.
                if (r.ToolId != null && !trusted.Contains(r.ToolId)) return IpcResponse.Fail("Trust this program first.");
                // Candidates are tools the stopper reports as disabled that are also trusted and
                // match the filter; an id with no catalog entry becomes null from GetById and
                // OfType drops it.
                var restorable = stopper.DisabledToolIds()
                    .Where(id => trusted.Contains(id) && (r.ToolId == null || id == r.ToolId))
                    .Select(catalog.GetById).OfType<RemoteTool>().ToList();
                var back = new List<string>();
                var stillOff = new List<string>();
                // The second item of Restore's result is treated as a failure count: zero puts the
                // tool's name in back, anything else puts it in stillOff.
                foreach (var tool in restorable)
                    (stopper.Restore(tool).Item2 == 0 ? back : stillOff).Add(tool.Name);
                log.LogInformation("Family turned trusted programs back on: {Back}; still off: {StillOff}", string.Join(", ", back), string.Join(", ", stillOff));
                // With nothing to restore, both lists are empty and this reports success with an
                // empty message.
                return stillOff.Count == 0
                    ? IpcResponse.Success(string.Join(", ", back))
                    : IpcResponse.Fail($"Couldn't turn {string.Join(", ", stillOff)} back on. Restart the computer and try again.");
            }

            case IpcCommands.AllowExit:
            {
                var pinError = pins.Authorize(r.Pin);
                if (pinError != null) return IpcResponse.Fail(pinError);
                // A negative session number means no session is known; the PIN is still checked,
                // but the watchdog is not told.
                if (clientSession >= 0) watchdog.AllowExit(clientSession);
                return IpcResponse.Success();
            }

            case IpcCommands.StopRemoteTools:
            {
                // Active trusted ids are passed only when specific tools are named; for a null or
                // empty list the second argument is null.
                var stopped = stopper.Stop(r.ToolIds, r.ToolIds is { Count: > 0 } ? store.ActiveTrustedToolIds() : null);
                // This fails only when nothing was stopped and the stopper recorded failures; a
                // partial stop reports success and lists the names that were stopped.
                if (stopped.Count == 0 && stopper.LastFailures.Count > 0)
                    return IpcResponse.Fail($"Couldn't stop {string.Join(", ", stopper.LastFailures)}. Turn off Wi-Fi or unplug the internet cable, then restart the computer.");
                return IpcResponse.Success(string.Join(", ", stopped));
            }

            case IpcCommands.NetworkOff:
                try
                {
                    // Cutting the internet needs no PIN, and the value TurnOff returns is sent
                    // back as text.
                    var cut = network.TurnOff();
                    return IpcResponse.Success(cut.ToString());
                }
                catch (Exception ex)
                {
                    log.LogError(ex, "Could not turn the internet off");
                    return IpcResponse.Fail("Couldn't turn the internet off.");
                }

            case IpcCommands.NetworkOn:
                var (restored, failed) = network.TurnOn();
                // The alert retry service is nudged after TurnOn, whether or not every adapter
                // came back.
                alertRetry.Nudge();
                return failed == 0
                    ? IpcResponse.Success(restored.ToString())
                    : IpcResponse.Fail($"{failed} network adapter(s) could not be turned back on.");

            case IpcCommands.SetPin:
            {
                // The current PIN is checked first; whether a first PIN can be set when none
                // exists depends on how PinGuard.Authorize treats that case.
                var authError = pins.Authorize(r.Pin);
                if (authError != null) return IpcResponse.Fail(authError);
                // Only the hash of NewPin is stored, and only after its format passes.
                if (!PinHasher.IsValidFormat(r.NewPin))
                    return IpcResponse.Fail("The PIN must be 4 to 12 digits.");
                store.UpdateSettings(s => s with { PinHash = PinHasher.Hash(r.NewPin!) });
                log.LogInformation("Family PIN set");
                return IpcResponse.Success("PIN saved.");
            }

            case IpcCommands.VerifyPin:
                // This uses Check, not Authorize, and maps each result to its own message; any
                // other result, a wrong PIN included, gets the generic message.
                return pins.Check(r.Pin) switch
                {
                    PinGuard.Result.Ok => IpcResponse.Success(),
                    PinGuard.Result.LockedOut => IpcResponse.Fail("Too many wrong PINs. Please wait a few minutes and try again."),
                    PinGuard.Result.NotSet => IpcResponse.Fail("No PIN has been set up yet."),
                    _ => IpcResponse.Fail("That PIN isn't right."),
                };

            case IpcCommands.SendAlert:
            {
                if (r.AlertType is not { } type) return IpcResponse.Fail("Missing alert type");
                // Only ProtectionSettingsChanged needs the PIN; every other alert type is sent
                // without one.
                if (type == AlertType.ProtectionSettingsChanged)
                {
                    var authError = pins.Authorize(r.Pin);
                    if (authError != null) return IpcResponse.Fail(authError);
                }
                // Detail from the client is filtered down to known program names before it reaches
                // the relay.
                var sent = await relay.SendAlertAsync(type, KnownToolNames(r.Detail), ct);
                return sent ? IpcResponse.Success() : IpcResponse.Fail("Alert not sent");
            }

            default:
                return IpcResponse.Fail($"Unknown command {r.Cmd}");
        }
    }

    async Task<EscapeResult> EscapeAsync(CancellationToken ct)
    {
        log.LogWarning("ESCAPE pressed");
        List<string> stopped;
        // StopAll runs on the thread pool; an exception, including cancellation before it starts,
        // is logged and leaves an empty stopped list.
        try { stopped = await Task.Run(stopper.StopAll, ct); }
        catch (Exception ex) { log.LogError(ex, "Stopping remote tools failed"); stopped = new(); }

        AlertReport alert;
        try { alert = await relay.DeliverEverythingAsync(AlertType.EscapePressed, FamilyAlertDeadline, ct); }
        catch (Exception ex)
        {
            log.LogWarning("Escape alert failed: {Error}", ex.Message);
            // A failed delivery becomes a Failed report with zero as its count and the relay's
            // pending count, so the escape result still carries a report.
            alert = new AlertReport(AlertReport.Failed, 0, relay.PendingCount);
        }

        // The setting is read at this point, after the alert step, so the relay call is made
        // before the internet is cut.
        if (store.Settings.CutInternetOnEscape)
        {
            try { network.TurnOff(); }
            catch (Exception ex) { log.LogError(ex, "Could not turn the internet off"); }
        }

        // IsOffByUs reflects the real state, so a failed cut reports the network as on unless it
        // was already off by this service; the alert counts as sent only when its outcome equals
        // Sent.
        return new EscapeResult(stopped, network.IsOffByUs, alert.Outcome == AlertReport.Sent, alert);
    }

    /// Only names of known remote-control programs ride along with an alert;
    /// nothing free-text from the client is ever sent.
    string? KnownToolNames(string? detail)
    {
        if (string.IsNullOrWhiteSpace(detail)) return null;
        // The allowed names are the catalog's control tools plus "Remote Desktop", compared
        // without regard to case.
        var known = catalog.ControlTools.Select(t => t.Name)
            .Append("Remote Desktop")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Example: "Remote Desktop, notes, remote desktop" splits into three trimmed entries;
        // "notes" is dropped and the repeat collapses, which leaves "Remote Desktop".
        var kept = detail.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(known.Contains)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return kept.Count == 0 ? null : string.Join(", ", kept);
    }

    internal static string Mask(string kind, string address)
    {
        // Give away just enough to recognise the contact — the first letter
        // and domain of an email, the last four digits of a number — and never
        // the whole address or number.
        if (kind == "email")
        {
            var at = address.IndexOf('@');
            if (at > 1)
                return $"{address[0]}{new string('•', Math.Min(at - 1, 6))}{address[at..]}";
            // An address whose '@' sits at index 1 or earlier shows three dots followed by the
            // text from the '@' onward.
            return $"•••{address[Math.Max(at, 0)..]}";
        }
        // Any kind other than "email" gets the digit rule: "5551234567" becomes six dots plus
        // "4567", and four characters or fewer become four dots.
        return address.Length > 4 ? new string('•', address.Length - 4) + address[^4..] : "••••";
    }

    StatusData BuildStatus()
    {
        // Settings are read once and the time is captured once, so every field below comes from
        // the same settings object and the same instant.
        var s = store.Settings;
        var now = DateTimeOffset.UtcNow;
        // AlertsReady needs both a ready relay and at least one verified contact; contacts are
        // copies with masked addresses, and HelperViewUntil appears only when protection is
        // activated and the window lies in the future.
        return new StatusData
        {
            Version = Version,
            PinSet = s.PinHash != null,
            PcNickname = s.PcNickname,
            TrustedTools = s.TrustedTools.Where(t => t.IsActive(now)).ToList(),
            NetworkDisabledByUs = network.IsOffByUs,
            AlertsEnabled = s.AlertsEnabled,
            AlertsReady = relay.IsReady && s.Contacts.Any(c => c.Verified),
            CutInternetOnEscape = s.CutInternetOnEscape,
            RelayUrl = relay.EffectiveUrl,
            AlternateHotkey = s.AlternateHotkey,
            HelperName = s.HelperName,
            HelperPhone = s.HelperPhone,
            Contacts = s.Contacts.Select(c => c with { Address = Mask(c.Kind, c.Address) }).ToList(),
            NewlyInstalledTools = installs.RecentlyInstalled,
            RunningToolServices = installs.RunningToolServices,
            PinLockedOut = pins.IsLockedOut,
            Activated = s.IsActivated,
            VisibleToRemote = s.VisibleToRemote(now),
            HelperViewUntil = s.IsActivated && s.HelperViewUntil is { } hv && hv > now ? hv : null,
            DisabledToolIds = stopper.DisabledToolIds().ToList(),
        };
    }
}
