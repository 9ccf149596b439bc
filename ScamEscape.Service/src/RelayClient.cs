using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using ScamEscape.Core;
using ScamEscape.Core.Alerts;
using ScamEscape.Core.Ipc;
using ScamEscape.Core.Settings;

namespace ScamEscape.Service;

/// <summary>
/// Talks to the alert service so family alerts can go out from this PC.
///
/// Security:
///   - every alert carries the device token this PC received when it signed up;
///   - the device token is protected to this machine (DPAPI).
///
/// Delivery: alerts that don't arrive are kept and re-sent once the internet is back.
/// </summary>
public sealed class RelayClient(ProtectionStore store, ILogger<RelayClient> log)
{
    // Shared across instances.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// This cap on the resend queue is applied in Queue.
    /// </summary>
    private const int MaxPending = 20;
    private const string NotSignedUp = "This computer needs to sign up with the alert service again. Please add your family contacts again.";

    // Address the installer wrote next to the program. Only an absolute HTTPS address is
    // taken from it: the file is still just bytes on disk.
    private static readonly Lazy<string?> InstalledDefaultUrl = new(() =>
    {
        try
        {
            string file = Path.Combine(AppContext.BaseDirectory, "relay-url.txt");
            if (!File.Exists(file)) return null;
            string url = File.ReadAllText(file).Trim();
            // The trimmed text is returned only when it parses as an absolute https address.
            // Anything else counts as no installed address.
            return Uri.TryCreate(url, UriKind.Absolute, out Uri? parsed)
                && parsed.Scheme == Uri.UriSchemeHttps
                    ? url
                    : null;
        }
        catch (IOException)
        {
            return null;
        }
    });
    // How long to keep trying to deliver a queued alert before giving up.
    private static readonly TimeSpan MaxPendingAge = TimeSpan.FromHours(24);
    /// <summary>
    /// Escape alerts stay queued for a week instead of a day, so they can still be delivered after
    /// a longer stretch offline.
    /// </summary>
    private static readonly TimeSpan MaxPendingEscapeAge = TimeSpan.FromDays(7);

    // Dedupe: the same alert type about the same thing twice in a row is noise.
    private readonly Dictionary<string, DateTimeOffset> _recent = [];
    private readonly Lock _lock = new();

    // At most one delivery-queue drain in flight at once, so nothing is sent twice.
    private readonly SemaphoreSlim _retryGate = new(1, 1);

    // In-flight sends, so an escape-alert dispatch can wait for a send already under way
    // to land first (avoids the duplicate). Guarded by a lock.
    private readonly List<Task<bool>> _inFlight = [];

    public bool IsConfigured => EffectiveUrl is not null;
    // Configured AND this computer has signed up with the alert service.
    public bool IsReady => IsConfigured && store.State.RelayDeviceTokenProtected is not null;
    /// <summary>
    /// This is only meaningful once IsConfigured is true. Trailing slashes are removed so that
    /// paths starting with "/" join without doubling.
    /// </summary>
    private string BaseUrl => EffectiveUrl!.TrimEnd('/');

    /// <summary>
    /// The alert service this running copy uses: the address in the settings wins,
    /// otherwise the address the installer carried. Null means no alert service is set up.
    /// </summary>
    public string? EffectiveUrl => store.Settings.RelayUrl ?? InstalledDefaultUrl.Value;

    private sealed record DeviceResponse(string DeviceId, string Token);
    private sealed record ContactResponse(string Id, bool Verified);
    private sealed record ErrorResponse(string? Error);
    private enum Outcome { Delivered, Retry, Rejected }

    /// <summary>
    /// Sends an alert. Returns true if the relay accepted it. A failure due to no internet
    /// is queued and re-sent when connectivity returns.
    /// </summary>
    public async Task<bool> SendAlertAsync(AlertType type, string? detail, CancellationToken ct = default)
    {
        // Track the send so a later delivery attempt can wait for it (it drops itself once done).
        Task<bool> send = SendCoreAsync(type, detail, ct);
        // The send is registered before it is awaited so that DeliverEverythingAsync can see it.
        // The finally removes it even when the send throws or is cancelled.
        lock (_inFlight) _inFlight.Add(send);
        try { return await send; }
        finally { lock (_inFlight) _inFlight.Remove(send); }
    }

    // -------------------------------------------------------------------------
    // Higher-level: try real hard to get the word out.
    // -------------------------------------------------------------------------

    /// <summary>True when alerts are set up with at least one verified contact.</summary>
    public bool AlertsSetUp
    {
        get
        {
            AppSettings s = store.Settings;
            return IsReady && s.AlertsEnabled && s.Contacts.Any(c => c.Verified);
        }
    }

    /// <summary>
    /// Makes sure ONE alert really leaves this PC before reporting success: waits for a
    /// send already in flight to land first — otherwise the same alert arrives twice —
    /// keeps trying until it's accepted or the deadline passes, and as a last resort queues
    /// it so it goes out once the internet is back.
    ///
    /// Reports honestly what happened: <c>notSetUp</c> when there was no alert service to
    /// use (nobody could be notified at all), <c>failed</c> when there were contacts but
    /// nothing got through.
    /// </summary>
    public async Task<AlertReport> DeliverEverythingAsync(
        AlertType type, TimeSpan deadline, CancellationToken ct = default)
    {
        // The contact count is taken before the set-up check, so a notSetUp report still says how
        // many verified contacts exist.
        int contacts = store.Settings.Contacts.Count(c => c.Verified);
        if (!AlertsSetUp) return new AlertReport(AlertReport.NotSetUp, contacts, 0);

        // One cancellation for the WHOLE attempt: the deadline also bounds the wait for a
        // send already in flight.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The deadline runs from this point and covers waiting for in-flight sends, the retry loop
        // and the final queue drain together.
        limit.CancelAfter(deadline);
        CancellationToken token = limit.Token;

        // Let an in-flight send land first, using the SAME deadline — then this attempt
        // knows whether a send was already accepted.
        Task[] inFlight;
        lock (_inFlight) inFlight = [.. _inFlight];
        // An empty snapshot completes at once. A send that faults or outlives the deadline lands
        // in the catch, and the attempt goes on.
        try { await Task.WhenAll(inFlight).WaitAsync(token); }
        catch (Exception) { /* timeout or failure — the dedupe check below is the fallback */ }

        string key = $"{type}:";
        bool delivered;
        // The key here is "type:" with nothing after the colon, which is the same key
        // SendCoreAsync builds when detail is null, since $"{type}:{null}" gives "EscapePressed:". A
        // null-detail send of the same type accepted in the last 30 minutes therefore counts as
        // delivered, and no second copy goes out.
        lock (_lock) delivered = _recent.TryGetValue(key, out DateTimeOffset at) && DateTimeOffset.UtcNow - at < TimeSpan.FromMinutes(30);

        DateTimeOffset queuedAt = DateTimeOffset.UtcNow;
        if (!delivered)
        {
            while (!token.IsCancellationRequested)
            {
                // queuedAt is fixed once before the loop, so every retry reports the same original
                // time. The held-back minutes keep growing from that first attempt.
                Outcome outcome = await TrySendAsync(type, null, queuedAt, token);
                if (outcome == Outcome.Delivered)
                {
                    delivered = true;
                    lock (_lock) _recent[key] = DateTimeOffset.UtcNow;
                    break;
                }
                // A Rejected outcome also covers having no usable token, so retrying would not
                // help.
                if (outcome == Outcome.Rejected) break; // not a connectivity problem
                // Wait a moment before the next try; the loop condition decides when to stop.
                try { await Task.Delay(TimeSpan.FromSeconds(3), token); }
                catch (OperationCanceledException) { /* the loop condition decides */ }
            }
        }

        // Queue drops any earlier entry with the same type and detail, so repeated failed attempts
        // leave only one queued copy.
        if (!delivered) Queue(new PendingAlert(type, null, queuedAt, 0)); // the queue drain handles it when back

        // Last chance within the budget — the queue may deliver it now.
        while (store.State.PendingAlerts.Count > 0 && !token.IsCancellationRequested)
        {
            int before = store.State.PendingAlerts.Count;
            try { await RetryPendingAsync(token); }
            catch (OperationCanceledException) { break; }
            // The wait happens only when the drain made no progress, meaning the queue did not
            // shrink. A drain that delivered something loops again at once to send the rest.
            if (store.State.PendingAlerts.Count >= before)
                try { await Task.Delay(TimeSpan.FromSeconds(3), token); }
                catch (OperationCanceledException) { break; }
        }

        // The pending count covers every queued alert, not just this one.
        int stillPending = store.State.PendingAlerts.Count;
        log.LogInformation("Escape alerts: delivered={Delivered}, still queued={Pending}", delivered, stillPending);
        return new AlertReport(delivered ? AlertReport.Sent : AlertReport.Failed, contacts, stillPending);
    }

    private async Task<bool> SendCoreAsync(AlertType type, string? detail, CancellationToken ct)
    {
        AppSettings settings = store.Settings;
        // Help requests skip the enabled and verified-contact checks, so one can go out with no
        // verified contact at all.
        if (type != AlertType.HelpRequested
            && (!settings.AlertsEnabled || !settings.Contacts.Any(c => c.Verified))) return false;
        // Escape alerts and help requests go out even before activation.
        if (!settings.IsActivated && type is not AlertType.EscapePressed and not AlertType.HelpRequested) return false;
        // IsReady needs both an address and a saved token, so alerts sent before sign-up return
        // false and are not queued.
        if (!IsReady) return false; // nothing set up to use

        // The dedupe key includes detail, so the same type about a different detail is sent. For
        // example, "X:a" and "X:b" do not block each other.
        string key = $"{type}:{detail}";
        lock (_lock)
        {
            // Help requests are never deduped, so every button press is sent.
            if (type != AlertType.HelpRequested &&
                _recent.TryGetValue(key, out DateTimeOffset at) &&
                DateTimeOffset.UtcNow - at < TimeSpan.FromMinutes(30))
                return false;
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        Outcome outcome = await TrySendAsync(type, detail, now, ct);

        if (outcome == Outcome.Delivered)
        {
            lock (_lock) _recent[key] = DateTimeOffset.UtcNow;
            return true;
        }
        // Rejected sends are never queued, and neither are help requests. A press that fails is
        // simply reported as not sent.
        if (outcome == Outcome.Retry && type != AlertType.HelpRequested) // button presses don't queue
            Queue(new PendingAlert(type, detail, now, 0));
        return false;
    }

    /// <summary>
    /// Re-sends alerts that couldn't go out earlier (no internet at the time). Alerts older
    /// than a day (escape alerts: a week) are dropped.
    /// </summary>
    public async Task RetryPendingAsync(CancellationToken ct = default)
    {
        if (store.State.PendingAlerts.Count == 0 || !IsReady) return;
        // WaitAsync(0) returns false right away when the gate is held, so a second caller returns
        // without waiting. This keeps two drains from sending the same queued alert.
        if (!await _retryGate.WaitAsync(0, ct)) return; // another drain is already running

        try
        {
            // The list is copied before looping because Dequeue and UpdateState swap in new lists
            // while the loop runs. Alerts go oldest first.
            foreach (PendingAlert pending in store.State.PendingAlerts.OrderBy(p => p.At).ToList())
            {
                TimeSpan maxAge = pending.Type == AlertType.EscapePressed ? MaxPendingEscapeAge : MaxPendingAge;
                // An alert past its age limit is dropped without a send. For example, a non-escape
                // alert queued 25 hours ago is over the 24-hour limit.
                if (DateTimeOffset.UtcNow - pending.At > maxAge) { Dequeue(pending); continue; }

                Outcome outcome = await TrySendAsync(pending.Type, pending.Detail, pending.At, ct);
                if (outcome == Outcome.Retry)
                {
                    // Count the failed attempt.
                    store.UpdateState(s => s with
                    {
                        PendingAlerts = s.PendingAlerts.Select(p =>
                            p == pending ? p with { Attempts = p.Attempts + 1 } : p).ToList()
                    });
                    // The first connectivity failure ends the whole drain, and the newer alerts
                    // behind it stay queued untouched. Only the alert that failed gets its attempt
                    // count raised.
                    return; // still offline, stop trying
                }
                Dequeue(pending); // delivered, or rejected for good
                // A Rejected alert is still removed from the queue above, but it is not entered in
                // the dedupe record. An identical alert can therefore be tried again later.
                if (outcome == Outcome.Delivered) // only then record it as recently sent
                {
                    log.LogInformation("Delivered queued alert {Type} from {At:u}", pending.Type, pending.At);
                    lock (_lock) _recent[$"{pending.Type}:{pending.Detail}"] = DateTimeOffset.UtcNow;
                }
            }
        }
        finally { _retryGate.Release(); }
    }

    public int PendingCount => store.State.PendingAlerts.Count;

    private void Queue(PendingAlert alert)
    {
        log.LogWarning("Alert {Type} not delivered; queued to resend", alert.Type);
        store.UpdateState(s =>
        {
            List<PendingAlert> queue = s.PendingAlerts.Where(p => p.Type != alert.Type || p.Detail != alert.Detail).ToList();
            queue.Add(alert);
            // Cap the queue: keep the newest MaxPending.
            return s with { PendingAlerts = queue.OrderByDescending(p => p.At).Take(MaxPending).ToList() };
        });
    }

    private void Dequeue(PendingAlert alert) =>
        store.UpdateState(s => s with { PendingAlerts = s.PendingAlerts.Where(p => p != alert).ToList() });

    private async Task<Outcome> TrySendAsync(AlertType type, string? detail, DateTimeOffset at, CancellationToken ct)
    {
        // How long the alert was held back, reported once it's at least two minutes.
        var offline = DateTimeOffset.UtcNow - at;
        // Minutes are rounded down. An alert held 1 min 59 s sends null, and one held 2 min 59 s
        // sends 2.
        int? minutesAgo = (int)Math.Floor(offline.TotalMinutes) >= 2
            ? (int)Math.Floor(offline.TotalMinutes)
            : null;
        var payload = new AlertPayload(type, store.Settings.PcNickname, detail, at, minutesAgo);
        try
        {
            using HttpRequestMessage? request = Authorized(HttpMethod.Post, "/v1/alerts", payload);
            // A null request means there is no usable token. That is reported as Rejected so the
            // alert is not queued against a device that has no sign-up.
            if (request is null) return Outcome.Rejected;
            using HttpResponseMessage response = await Http.SendAsync(request, ct);

            if (response.IsSuccessStatusCode) return Outcome.Delivered;

            // The service no longer knows our token: forget it so this computer signs up again.
            int status = (int)response.StatusCode;
            // ForgetDevice also clears the contact list, so after a 401 AlertsSetUp stays false
            // until contacts are added and verified again.
            if (status == 401) ForgetDevice("the alert service no longer knows this computer");

            log.LogWarning("Relay refused alert {Type}: {Status}", type, status);
            // Only 5xx and 408 count as connectivity-type failures worth retrying. Any other
            // refusal, such as 400 or 401, is final and is never queued.
            return status >= 500 || status is 408 ? Outcome.Retry : Outcome.Rejected;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            log.LogWarning("Could not reach alert service for {Type}: {Error}", type, ex.Message);
            return Outcome.Retry; // no internet / timeout — try again later
        }
        catch (Exception ex)
        {
            log.LogWarning("Could not send alert {Type}: {Error}", type, ex.Message);
            return Outcome.Rejected;
        }
    }

    // -------------------------------------------------------------------------
    // Device registration and contact management
    // -------------------------------------------------------------------------

    /// <summary>
    /// Registers with the relay if needed. Returns null when the device is registered and
    /// usable, or a message for the window on why it isn't.
    /// </summary>
    public async Task<string?> EnsureRegisteredAsync(CancellationToken ct = default)
    {
        if (!IsConfigured) return "The alert service address hasn't been set up yet.";
        // TokenUsable reads the token through Token(). If the address has changed or the token
        // can't be decrypted, that read already wipes the device and contacts, and a fresh sign-up
        // follows here.
        if (store.State.RelayDeviceTokenProtected is not null && TokenUsable()) return null;

        try
        {
            using HttpResponseMessage response = await Http.PostAsJsonAsync(
                BaseUrl + "/v1/devices", new { pcNickname = store.Settings.PcNickname }, Json.Options, ct);

            if (!response.IsSuccessStatusCode)
                return $"The alert service said no ({(int)response.StatusCode}).";

            DeviceResponse? body = await response.Content.ReadFromJsonAsync<DeviceResponse>(Json.Options, ct);
            if (body is null) return "The alert service sent a bad reply.";

            // LocalMachine scope ties the token to this computer rather than to one user account.
            // Any process on this machine can unprotect it, but a copy taken to another machine
            // can't be read.
            string protectedToken = Convert.ToBase64String(
                ProtectedData.Protect(Encoding.UTF8.GetBytes(body.Token), null, DataProtectionScope.LocalMachine));

            // The url this token belongs to is recorded alongside it, so repointing the
            // stored relay address can never present a stale token to a different service.
            store.UpdateState(s => s with
            {
                RelayDeviceId = body.DeviceId,
                RelayDeviceTokenProtected = protectedToken,
                RelayTokenUrl = BaseUrl
            });
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return "Couldn't reach the alert service. Check the internet connection.";
        }
    }

    public async Task<(FamilyContact? Contact, string? Error)> AddContactAsync(
        string name, string kind, string address, CancellationToken ct)
    {
        string? error = await EnsureRegisteredAsync(ct);
        if (error is not null) return (null, error);

        try
        {
            using HttpRequestMessage? request = Authorized(HttpMethod.Post, "/v1/contacts", new { name, kind, address });
            // Authorized returns null when Token() just discarded an unreadable or mismatched
            // token, even though registration succeeded above.
            if (request is null) return (null, NotSignedUp);
            using HttpResponseMessage response = await Http.SendAsync(request, ct);

            if (!response.IsSuccessStatusCode)
                return (null, await ErrorFrom(response, ct));

            ContactResponse? body = await response.Content.ReadFromJsonAsync<ContactResponse>(Json.Options, ct);
            if (body is null) return (null, "The alert service sent a bad reply.");

            FamilyContact contact = new(body.Id, name, kind, address, body.Verified);
            // Any existing contact with the same Id is replaced rather than duplicated, and the
            // new one goes at the end of the list.
            store.UpdateSettings(s => s with { Contacts = [.. s.Contacts.Where(c => c.Id != contact.Id), contact] });
            return (contact, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (null, "Couldn't reach the alert service. Check the internet connection.");
        }
    }

    public async Task<string?> VerifyContactAsync(string contactId, string code, CancellationToken ct)
    {
        try
        {
            using HttpRequestMessage? request = Authorized(HttpMethod.Post, "/v1/contacts/verify", new { contactId, code });
            if (request is null) return NotSignedUp;
            using HttpResponseMessage response = await Http.SendAsync(request, ct);

            // The contact is marked verified only after the service accepts the code. A contact
            // missing from the local list is left as it is.
            if (!response.IsSuccessStatusCode) return await ErrorFrom(response, ct);

            store.UpdateSettings(s => s with
            {
                Contacts = s.Contacts.Select(c => c.Id == contactId ? c with { Verified = true } : c).ToList()
            });
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return "Couldn't reach the alert service. Check the internet connection.";
        }
    }

    public async Task<string?> RemoveContactAsync(string contactId, CancellationToken ct)
    {
        try
        {
            using HttpRequestMessage? request = Authorized(
                HttpMethod.Delete, "/v1/contacts/" + Uri.EscapeDataString(contactId));
            if (request is null)
            {
                // No token means the contact only exists locally — remove it locally so the
                // member can't get stuck unable to ever be deleted.
                store.UpdateSettings(s => s with { Contacts = s.Contacts.Where(c => c.Id != contactId).ToList() });
                return null;
            }
            using HttpResponseMessage response = await Http.SendAsync(request, ct);

            // A 404 is treated as "already gone on the service", so the contact is still removed
            // locally below.
            if (!response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.NotFound)
                return await ErrorFrom(response, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return "Couldn't reach the alert service. Check the internet connection.";
        }

        store.UpdateSettings(s => s with { Contacts = s.Contacts.Where(c => c.Id != contactId).ToList() });
        return null;
    }

    // -------------------------------------------------------------------------

    private void ForgetDevice(string why)
    {
        log.LogWarning("Signing up with the alert service again: {Why}", why);
        store.UpdateState(s => s with { RelayDeviceTokenProtected = null, RelayDeviceId = null, RelayTokenUrl = null });
        // Contacts are tied to the old device on the service, so they are cleared together with
        // the token.
        store.UpdateSettings(s => s with { Contacts = [] });
    }

    // Reads the saved device token: a token tied to a previous address is dropped, so a new
    // address can never meet it.
    private string? Token()
    {
        ServiceState state = store.State;
        if (state.RelayDeviceTokenProtected is null) return null;

        string? tokenUrl = state.RelayTokenUrl;
        // A null RelayTokenUrl is accepted as matching. The address check uses OrdinalIgnoreCase,
        // so a change in letter case alone does not reset the device.
        if (tokenUrl is not null && !string.Equals(tokenUrl, BaseUrl, StringComparison.OrdinalIgnoreCase))
        {
            ForgetDevice("the alert service address changed");
            return null;
        }

        try
        {
            byte[] bytes = ProtectedData.Unprotect(
                Convert.FromBase64String(state.RelayDeviceTokenProtected), null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            ForgetDevice("the saved token can't be read (" + ex.Message + ")");
            return null;
        }
    }

    private bool TokenUsable() => Token() is not null;

    /// <summary>Builds a request already carrying the device token; null when there is no
    /// usable token (callers treat that as "not signed up yet").</summary>
    private HttpRequestMessage? Authorized(HttpMethod method, string path, object? body = null)
    {
        string? token = Token();
        if (token is null) return null;

        var request = new HttpRequestMessage(method, BaseUrl + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) request.Content = JsonContent.Create(body, options: Json.Options);

        // Callers dispose the request once the send is done.
        return request;
    }

    private static async Task<string> ErrorFrom(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            ErrorResponse? body = await response.Content.ReadFromJsonAsync<ErrorResponse>(Json.Options, ct);
            // An empty or whitespace error field falls through to the generic message with the
            // status code.
            if (!string.IsNullOrWhiteSpace(body?.Error)) return body.Error!;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException) { /* not JSON */ }

        return $"The alert service said no ({(int)response.StatusCode}).";
    }
}
