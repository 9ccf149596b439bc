// Stand-in for the alert service (relay) that the protection service's RelayClient talks to.
// It keeps devices and contacts in memory (a restart forgets them, as a relay that lost a device
// would), and "sends" each message by writing one line, address and text, to the outbox file and
// to its console. Settings: Outbox (file path); the address comes from --urls. start.sh runs it
// over HTTPS on loopback with a certificate this machine trusts.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using ScamEscape.Core;
using ScamEscape.Core.Alerts;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string outbox = app.Configuration["Outbox"] ?? Path.Combine(Path.GetTempPath(), "scamescape-relay-outbox.txt");
var devices = new ConcurrentDictionary<string, Device>();   // by token
var outboxLock = new Lock();

void Send(string address, string text)
{
    string line = address + "\t" + text;
    using (outboxLock.EnterScope()) File.AppendAllText(outbox, line + Environment.NewLine);
    Console.WriteLine("SENT " + line);
}

Device? Caller(HttpRequest request) =>
    request.Headers.Authorization.ToString() is { } auth && auth.StartsWith("Bearer ")
    && devices.TryGetValue(auth["Bearer ".Length..], out var device) ? device : null;

app.MapPost("/v1/devices", (DeviceRequest body) =>
{
    var device = new Device(Guid.NewGuid().ToString("N"), body.PcNickname ?? "");
    string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    devices[token] = device;
    return Results.Ok(new { deviceId = device.Id, token });
});

app.MapPost("/v1/contacts", (HttpRequest request, ContactRequest body) =>
{
    if (Caller(request) is not { } device) return Results.Unauthorized();
    if (string.IsNullOrWhiteSpace(body.Name) || string.IsNullOrWhiteSpace(body.Address) || body.Kind is not ("email" or "sms"))
        return Results.BadRequest(new { error = "A contact needs a name and an email address or mobile number." });
    var contact = new Contact(Guid.NewGuid().ToString("N"), body.Address,
        RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6"));
    device.Contacts[contact.Id] = contact;
    Send(contact.Address, $"Your ScamEscape code is {contact.Code}. Type it into ScamEscape on {device.Nickname} to get its alerts.");
    return Results.Ok(new { id = contact.Id, verified = false });
});

app.MapPost("/v1/contacts/verify", (HttpRequest request, VerifyRequest body) =>
{
    if (Caller(request) is not { } device) return Results.Unauthorized();
    if (body.ContactId is null || !device.Contacts.TryGetValue(body.ContactId, out var contact) || contact.Code != body.Code)
        return Results.BadRequest(new { error = "That code isn't right. Check the message and try again." });
    contact.Verified = true;
    return Results.Ok();
});

app.MapDelete("/v1/contacts/{id}", (HttpRequest request, string id) =>
{
    if (Caller(request) is not { } device) return Results.Unauthorized();
    return device.Contacts.TryRemove(id, out _) ? Results.Ok() : Results.NotFound();
});

app.MapPost("/v1/alerts", (HttpRequest request, AlertPayload alert) =>
{
    if (Caller(request) is not { } device) return Results.Unauthorized();
    string text = $"ScamEscape on {alert.PcNickname}: {AlertPayload.Describe(alert.Type, alert.Detail)}"
        + (alert.MinutesAgo is { } late ? $" (This happened {late} minutes ago.)" : "");
    foreach (var contact in device.Contacts.Values.Where(c => c.Verified)) Send(contact.Address, text);
    return Results.Ok();
});

app.Run();

record DeviceRequest(string? PcNickname);
record ContactRequest(string? Name, string? Kind, string? Address);
record VerifyRequest(string? ContactId, string? Code);

sealed record Device(string Id, string Nickname)
{
    public ConcurrentDictionary<string, Contact> Contacts { get; } = new();
}

sealed class Contact(string id, string address, string code)
{
    public string Id { get; } = id;
    public string Address { get; } = address;
    public string Code { get; } = code;
    public bool Verified { get; set; }
}
