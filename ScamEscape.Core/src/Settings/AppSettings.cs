namespace ScamEscape.Core.Settings;

/// <summary>The family's settings, kept by the service in <see cref="AppPaths.SettingsFile"/>.</summary>
public sealed record AppSettings
{
    /// <summary>How long a remote helper may see ScamEscape once the family allows it.</summary>
    public static readonly TimeSpan HelperViewLength = TimeSpan.FromHours(1);

    /// <summary>Salted hash of the family PIN; null until the family sets one.</summary>
    public string? PinHash { get; init; }

    /// <summary>Null in settings written before this field existed.</summary>
    public bool? Activated { get; init; }

    public bool IsActivated => Activated == true;

    public string PcNickname { get; init; } = Environment.MachineName;

    public bool CutInternetOnEscape { get; init; } = true;

    /// <summary>On by default: adding a verified contact is what turns alerts on.</summary>
    public bool AlertsEnabled { get; init; } = true;

    public string? RelayUrl { get; init; }

    public string? AlternateHotkey { get; init; }

    public string? HelperName { get; init; }

    public string? HelperPhone { get; init; }

    public List<FamilyContact> Contacts { get; init; } = [];

    public List<TrustedTool> TrustedTools { get; init; } = [];

    /// <summary>Until when a remote helper may see ScamEscape; null when hidden.</summary>
    public DateTimeOffset? HelperViewUntil { get; init; }

    /// <summary>
    /// Before activation ScamEscape stays visible so the family can set it up from far away;
    /// afterwards only while the helper view lasts.
    /// </summary>
    public bool VisibleToRemote(DateTimeOffset now) => !IsActivated || HelperViewUntil > now;

    public static AppSettings Load(string path) => JsonFile.Load<AppSettings>(path);

    public void Save(string path) => JsonFile.Save(this, path);
}

/// <summary>A remote tool the family trusts, for good (Until null) or until a time.</summary>
public sealed record TrustedTool(string ToolId, DateTimeOffset? Until)
{
    public bool IsActive(DateTimeOffset now) => Until is null || Until > now;
}

/// <summary>Someone who receives the family alerts; Kind is "email" or "sms".</summary>
public sealed record FamilyContact(string Id, string Name, string Kind, string Address, bool Verified);
