namespace ScamEscape.Core.Detection;

/// <summary>
/// The levels rise in order, from no sign of a remote session to an active inbound one.
/// </summary>
public enum RemoteLevel
{
    /// <summary>No sign of a remote session on this computer.</summary>
    None,
    /// <summary>A trusted remote tool (or an assistance connection) is active.</summary>
    Watch,
    /// <summary>An inbound remote session is connected right now - the scam signal.</summary>
    Active
}
