namespace ScamEscape.Core.Ipc;

/// <summary>
/// These strings are the command names passed over IPC, so both sides must use identical,
/// case-sensitive spelling; renaming a value affects every peer that still sends the old text.
/// </summary>
public static class IpcCommands
{
    public const string Status = "status";
    public const string VerifyPin = "verifyPin";
    public const string SetPin = "setPin";
    public const string Escape = "escape";
    /// <summary>
    /// This name is separate from RestoreTrustedTools, which puts the saved trusted tools back
    /// afterwards.
    /// </summary>
    public const string StopRemoteTools = "stopRemoteTools";
    /// <summary>
    /// NetworkOff has the NetworkOn counterpart below, which restores access without unlocking the
    /// interface.
    /// </summary>
    public const string NetworkOff = "networkOff";
    /// <summary>Restores network access WITHOUT unlocking the interface (the "Restore internet" button).</summary>
    public const string NetworkOn = "networkOn";
    public const string SendAlert = "sendAlert";
    public const string TrustTool = "trustTool";
    public const string UntrustTool = "untrustTool";
    public const string SaveSettings = "saveSettings";
    public const string AddContact = "addContact";
    public const string VerifyContact = "verifyContact";
    public const string RemoveContact = "removeContact";
    /// <summary>
    /// This command is separate from Escape and from the PIN commands.
    /// </summary>
    public const string AllowExit = "allowExit";
    public const string EscapeAlerts = "escapeAlerts";
    /// <summary>The user clicked the already-running ScamEscape again - show the PIN box.</summary>
    public const string Activate = "activate";
    /// <summary>A no-PIN, room-mode-only read of what the service has seen (bank indicators).</summary>
    public const string HelperView = "helperView";
    /// <summary>End the friend's room-mode session without the PIN (room mode only).</summary>
    public const string EndHelperView = "endHelperView";
    /// <summary>Restore the saved trusted remote tools.</summary>
    public const string RestoreTrustedTools = "restoreTrustedTools";
}
