/*
 * Groups findings about one remote tool and answers whether any finding shows it running and which
 * file paths it left.
 */
using ScamEscape.Core.Catalog;

namespace ScamEscape.Core.Inventory;

public sealed record Finding(FindingKind Kind, string Where);

public sealed record ToolReport(RemoteTool Tool, IReadOnlyList<Finding> Findings)
{
    public bool IsRunning => Findings.Any(f => f.Kind == FindingKind.RunningNow);

    /// <summary>
    /// Only file findings count here, and each one yields its Where value as a path.
    /// </summary>
    public IEnumerable<string> Files => Findings
        .Where(f => f.Kind == FindingKind.FileOnComputer).Select(f => f.Where);
}
