using ScamEscape.Core.Catalog;

namespace ScamEscape.Core.Detection;

/// <summary>One running tool as the scanner saw it, its processes merged.</summary>
public sealed record ToolObservation(RemoteTool Tool, bool HasExternalConnection, bool LiveSessionProcess);

/// <summary>How the remote-control picture looks now, and which tools make it so.</summary>
public sealed record RemoteAssessment(
    RemoteLevel Level, IReadOnlyList<string> ToolNames, IReadOnlyList<string> ToolIds, bool AllTrusted)
{
    public static readonly RemoteAssessment Clear = new(RemoteLevel.None, [], [], false);

    /// <summary>The names joined by ", "; the service splits them again on the comma.</summary>
    public string ToolList => string.Join(", ", ToolNames);
}
