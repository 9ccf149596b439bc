namespace ScamEscape.Core.Catalog;

/// <summary>
///     Remote-access program definition.
/// </summary>
public sealed record RemoteTool(
    string Id,
    string Name,
    IReadOnlyList<string> Processes,
    IReadOnlyList<string> Services,
    bool ActiveWhenRunning,
    IReadOnlyList<string>? InstallNames = null,
    bool BuiltIn = false,
    // "control" or "related"; only "related" is not a control tool.
    string Kind = "control",
    IReadOnlyList<string>? Aliases = null,
    IReadOnlyList<string>? PathMarkers = null,
    // If set, a running match only counts as active while it runs in a user session.
    IReadOnlyList<string>? SessionProcesses = null)
{
    /// <summary>
    /// Any kind other than "related", including misspellings, counts as a control tool.
    /// </summary>
    public bool IsControl => Kind != "related";
}
