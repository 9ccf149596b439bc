using System.Text.Json.Serialization;
using ScamEscape.Core.Alerts;

namespace ScamEscape.Core.Ipc;

/// <summary>
/// A command sent to the helper, with the arguments that command uses.
/// </summary>
public sealed record IpcRequest
{
    /// <summary>
    /// Names the command; the other fields are read only by the commands that use them, and unused
    /// ones stay null.
    /// </summary>
    public required string Cmd { get; init; }

    /// <summary>PIN, for commands that require one.</summary>
    public string? Pin { get; init; }

    /// <summary>Replacement PIN.</summary>
    public string? NewPin { get; init; }

    /// <summary>A single tool id.</summary>
    public string? ToolId { get; init; }

    /// <summary>Several tool ids.</summary>
    public List<string>? ToolIds { get; init; }

    /// <summary>Length in minutes, when given.</summary>
    public int? Minutes { get; init; }

    public AlertType? AlertType { get; init; }

    public string? Detail { get; init; }

    public string? Name { get; init; }
    public string? Kind { get; init; }
    public string? Address { get; init; }
    public string? ContactId { get; init; }

    public string? Code { get; init; }

    /// <summary>
    /// Inside the update, null fields mean nothing is given for that setting.
    /// </summary>
    public SettingsUpdate? Settings { get; init; }
}

public sealed record SettingsUpdate(
    string? PcNickname,
    bool? CutInternetOnEscape,
    bool? AlertsEnabled,
    string? RelayUrl,
    string? AlternateHotkey,
    string? HelperName = null,
    string? HelperPhone = null);

/// <summary>
/// Only the fields for the answered command are set; Ok tells success from failure, and Error holds
/// the reason on failure.
/// </summary>
public sealed record IpcResponse
{
    public bool Ok { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// Each payload is filled only by the command that returns it, so readers must allow null.
    /// </summary>
    public StatusData? Status { get; init; }

    public EscapeResult? Escape { get; init; }
    public AlertReport? Alerts { get; init; }
    public string? Message { get; init; }

    /// <summary>
    /// True when the request never reached the other end. Not serialized.
    /// </summary>
    [JsonIgnore]
    public bool Unreachable { get; init; }

    /// <summary>
    /// True when the request was sent but no answer came back in time. Not serialized.
    /// </summary>
    [JsonIgnore]
    public bool TimedOut { get; init; }

    /// <summary>
    /// Success sets Ok and leaves Error null.
    /// </summary>
    public static IpcResponse Success(string? message = null) => new() { Ok = true, Message = message };

    /// <summary>
    /// Fail leaves Unreachable and TimedOut false, so callers can tell an error from the helper
    /// apart from a transport failure.
    /// </summary>
    public static IpcResponse Fail(string error) => new() { Ok = false, Error = error };

    /// <summary>A failure in which the request never arrived.</summary>
    internal static IpcResponse NotReached(string error) =>
        new() { Ok = false, Error = error, Unreachable = true };
}
