using System.Text.Json;
using System.Text.Json.Serialization;
using ScamEscape.Core.Settings;

namespace ScamEscape.Core.Ipc;

/// <summary>
/// Status snapshot sent from the protection service to the desktop app; list properties default to
/// empty and strings to empty text, so a missing field never deserializes to null.
/// </summary>
public sealed record StatusData
{
    public string Version { get; init; } = "";
    public bool PinSet { get; init; }
    public string PcNickname { get; init; } = "";
    public List<TrustedTool> TrustedTools { get; init; } = [];
    /// <summary>
    /// True only when this service cut the network, so a restore leaves connections switched off by
    /// other means untouched.
    /// </summary>
    public bool NetworkDisabledByUs { get; init; }

    /// <summary>True if alerts are configured (EmailJS + PIN set).</summary>
    public bool AlertsEnabled { get; init; }

    /// <summary>True if alerts are fully usable (configured + user has set email/phone).</summary>
    public bool AlertsReady { get; init; }

    /// <summary>Whether Escape disables internet by default (child can override per-escape).</summary>
    public bool CutInternetOnEscape { get; init; } = true;

    public string RelayUrl { get; init; } = "";
    public string AlternateHotkey { get; init; } = "";

    /// <summary>Backwards-compat helper fields (first helper if any). Multiple helpers live in <see cref="Contacts"/>.</summary>
    public string HelperName { get; init; } = "";
    /// <summary>
    /// Mirrors the first entry of Contacts; both helper fields stay empty when there are no
    /// contacts.
    /// </summary>
    public string HelperPhone { get; init; } = "";

    /// <summary>All trusted/helper contacts. Use for both UI + alert targeting.</summary>
    public List<FamilyContact> Contacts { get; init; } = [];

    /// <summary>Tools installed after a baseline but not yet allowed/stopped.</summary>
    public List<string> NewlyInstalledTools { get; init; } = [];

    /// <summary>Full IDs of tools whose services are currently running.</summary>
    public List<string> RunningToolServices { get; init; } = [];

    /// <summary>True if the helper client is currently showing PIN lockout.</summary>
    public bool PinLockedOut { get; init; }

    /// <summary>True when this PC has been registered with the helper-code service.</summary>
    public bool Activated { get; init; } = true;

    /// <summary>True if high-level activity may be viewed by designated helpers.</summary>
    public bool VisibleToRemote { get; init; }

    /// <summary>UTC time until the current remote-view grant expires, if any.</summary>
    public DateTimeOffset? HelperViewUntil { get; init; }

    /// <summary>Monitored tool IDs the caregiver has switched off (left out of Restore / Escape / network kill).</summary>
    public List<string> DisabledToolIds { get; init; } = [];
}

/// <summary>
/// Result of one escape; ToolsStopped lists only tools actually stopped, and Alerts stays null
/// unless an alert attempt was reported.
/// </summary>
public sealed record EscapeResult(List<string> ToolsStopped, bool NetworkOff, bool AlertSent, AlertReport? Alerts = null);
/// <summary>
/// Outcome holds one of the constants below as plain text, so both sides must compare against these
/// exact strings.
/// </summary>
public sealed record AlertReport(string Outcome, int Contacts, int PendingLeft)
{
    public const string Sent = "sent";
    public const string NotSetUp = "notSetUp";
    public const string Failed = "failed";
}
