using ScamEscape.Core.Alerts;

namespace ScamEscape.Core.Settings;

/// <summary>What the service remembers for itself, kept in <see cref="AppPaths.StateFile"/>.</summary>
public sealed record ServiceState
{
    /// <summary>True once the tool services already installed were recorded as known.</summary>
    public bool ToolBaselineDone { get; init; }

    public List<string> KnownToolServices { get; init; } = [];

    /// <summary>Service name -> the start mode it had before the service disabled it.</summary>
    public Dictionary<string, string> StoppedServices { get; init; } = [];

    public List<PendingAlert> PendingAlerts { get; init; } = [];

    public string? RelayDeviceId { get; init; }

    public string? RelayDeviceTokenProtected { get; init; }

    /// <summary>The alert service address the device token belongs to.</summary>
    public string? RelayTokenUrl { get; init; }

    /// <summary>Network adapters this service turned off, so a restore touches only these.</summary>
    public List<string> DisabledAdapters { get; init; } = [];

    public static ServiceState Load(string path) => JsonFile.Load<ServiceState>(path);

    public void Save(string path) => JsonFile.Save(this, path);
}

/// <summary>An alert that couldn't be delivered yet.</summary>
public sealed record PendingAlert(AlertType Type, string? Detail, DateTimeOffset At, int Attempts);
