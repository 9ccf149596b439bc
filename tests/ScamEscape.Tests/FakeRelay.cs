/*
 * Runs an HttpListener on a free loopback port and answers the relay endpoints. Sign-up hands out
 * numbered tokens, every other call needs a known bearer token, contacts verify only with the
 * fixed code, and accepted alerts are stored in Alerts. A background loop serves one request at a
 * time. Answer builds each reply under a lock on the token set, which also guards the shared
 * counter and SignUps. Tests steer the listener through AlertStatus and ForgetDevices.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ScamEscape.Core;

namespace ScamEscape.Tests;

/// <summary>
/// The test's own listener for the alert-service endpoints RelayClient calls: it signs devices
/// up, takes contacts with the code "123456", and records every alert it accepts.
/// </summary>
public sealed class FakeRelay : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly HashSet<string> _tokens = [];
    /// <summary>
    /// One counter numbers tokens, device ids and contact ids: the first sign-up gives token1 and
    /// device1, and a contact added next gets contact2.
    /// </summary>
    private int _next;

    public string Url { get; }
    public List<JsonObject> Alerts { get; } = [];
    public int SignUps { get; private set; }
    /// <summary>What /v1/alerts answers; 503 stands for an alert service that can't be reached.</summary>
    public HttpStatusCode AlertStatus { get; set; } = HttpStatusCode.OK;

    public FakeRelay()
    {
        // Binding port 0 lets the OS pick a free port, which is read back and released so that
        // HttpListener can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The serving loop runs in the background for the listener's lifetime, and its task is not
        // awaited.
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The relay forgets every device, as one that restarted would.</summary>
    public void ForgetDevices() { lock (_tokens) _tokens.Clear(); }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var (status, reply) = Answer(context.Request);
            context.Response.StatusCode = (int)status;
            // A null reply is sent as an empty JSON object, so every response has a JSON body.
            byte[] body = Encoding.UTF8.GetBytes(reply?.ToJsonString() ?? "{}");
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    private (HttpStatusCode, JsonObject?) Answer(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream);
        // An empty request body is read as {}, so body-less calls such as DELETE still parse and
        // missing fields read as null.
        var body = JsonNode.Parse(reader.ReadToEnd() is { Length: > 0 } text ? text : "{}")!.AsObject();
        string path = request.Url!.AbsolutePath;
        lock (_tokens)
        {
            if (path == "/v1/devices")
            {
                SignUps++;
                string token = "token" + ++_next;
                _tokens.Add(token);
                return (HttpStatusCode.OK, new JsonObject { ["deviceId"] = "device" + _next, ["token"] = token });
            }
            // A missing header becomes an empty string, which never equals a token of the form
            // token plus a number, so such a request gets 401.
            if (!_tokens.Contains(request.Headers["Authorization"]?.Replace("Bearer ", "") ?? ""))
                return (HttpStatusCode.Unauthorized, null);
            // When AlertStatus is not OK, alerts and any unlisted route fall to the last arm and
            // answer with that status; when it is OK, unlisted routes answer 200 with no body.
            return (request.HttpMethod, path) switch
            {
                ("POST", "/v1/contacts") => (HttpStatusCode.OK, new JsonObject { ["id"] = "contact" + ++_next, ["verified"] = false }),
                ("POST", "/v1/contacts/verify") => (string?)body["code"] == "123456"
                    ? (HttpStatusCode.OK, null)
                    : (HttpStatusCode.BadRequest, new JsonObject { ["error"] = "That code isn't right." }),
                ("DELETE", _) => (HttpStatusCode.OK, null),
                ("POST", "/v1/alerts") when AlertStatus == HttpStatusCode.OK => Record(body),
                _ => (AlertStatus, null),
            };
        }
    }

    private (HttpStatusCode, JsonObject?) Record(JsonObject alert)
    {
        Alerts.Add(alert);
        return (HttpStatusCode.OK, null);
    }

    public void Dispose() => _listener.Close();
}
