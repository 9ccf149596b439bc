namespace ScamEscape.Core.Alerts;

/// <summary>
/// Describe turns each of these values into the sentence that contacts receive.
/// </summary>
public enum AlertType
{
    /// <summary>A remote-support session was seen (inbound from another machine).</summary>
    RemoteSession,
    /// <summary>The emergency escape was pressed.</summary>
    EscapePressed,
    /// <summary>A guarded page (e.g. a bank) changed while on screen.</summary>
    BankPageTampering,
    /// <summary>A known remote-control tool was installed or started.</summary>
    ToolInstalled,
    /// <summary>A harmless test alert.</summary>
    Test,
    /// <summary>The person asked the family for help.</summary>
    HelpRequested,
    /// <summary>The family changed how ScamEscape protects this computer.</summary>
    ProtectionSettingsChanged
}

/// <summary>What every contact is told. Deliberately detector-agnostic.</summary>
public sealed record AlertPayload(
    AlertType Type,
    string PcNickname,
    string Detail,
    DateTimeOffset At,
    int? MinutesAgo = null)
{
    /// <summary>
    /// Any value outside the listed cases, such as a cast integer, falls back to the generic
    /// sentence rather than throwing.
    /// </summary>
    public static string Describe(AlertType type, string detail) => type switch
    {
        AlertType.RemoteSession =>
            "Someone is remotely controlling the computer" + With(detail) + ".",
        AlertType.EscapePressed =>
            "The emergency escape key (Ctrl+Alt+E) was pressed.",
        AlertType.BankPageTampering =>
            "A bank or payment page may have been tampered with while it was on screen.",
        AlertType.ToolInstalled =>
            "A remote-control program was just installed or started" + With(detail) + ".",
        AlertType.Test =>
            "This is a test alert from ScamEscape.",
        _ => "ScamEscape alert."
    };

    /// <summary>
    /// An empty or whitespace detail adds nothing, giving for example "Someone is remotely
    /// controlling the computer." with no tool named.
    /// </summary>
    private static string With(string detail) =>
        string.IsNullOrWhiteSpace(detail) ? "" : " using " + detail;
}
