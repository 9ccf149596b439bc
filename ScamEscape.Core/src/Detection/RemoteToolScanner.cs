/*
 * Lists running processes and matches each against the catalog by name, and also by disk path when
 * the catalog has path markers. For each match it records whether the process holds an external
 * TCP connection and runs in a user session. ToObservations then merges these per-process hits
 * into one observation per tool id.
 */
using System.Diagnostics;
using ScamEscape.Core.Catalog;
using ScamEscape.Core.Native;

namespace ScamEscape.Core.Detection;

public sealed class RemoteToolScanner(RemoteToolCatalog catalog)
{
    /// <summary>
    ///     Resolve disk paths only when the catalog has path markers
    ///     — most tools match by process name alone.
    /// </summary>
    public IReadOnlyList<Found> Scan()
    {
        // Connection owners are read once for the whole scan.
        var externalPids = TcpConnections.PidsWithExternalConnections();
        var found = new List<Found>();

        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                string name;
                try
                {
                    name = p.ProcessName;
                }
                catch (InvalidOperationException)
                {
                    continue; // exited mid-scan
                }

                var path = catalog.HasPathMarkers ? ProcessPaths.Get(p.Id) : null;
                var tool = catalog.MatchProgram(name, path, false);
                if (tool is null)
                {
                    continue;
                }

                var live = false;
                // The session is checked only for matched session-process names; session zero or
                // an exited process leaves live false.
                if (RemoteToolCatalog.IsSessionProcess(tool, name))
                {
                    try
                    {
                        live = p.SessionId != 0; // non-zero is a logged-on user session
                    }
                    catch (InvalidOperationException)
                    {
                        /* process already exited */
                    }
                }

                found.Add(new Found(tool, p.Id, name, externalPids.Contains(p.Id), live));
            }
        }

        return found;
    }

    /// <summary>
    /// Per tool, one connected or live process marks the whole tool, and the first hit supplies the
    /// tool record.
    /// </summary>
    public static IReadOnlyList<ToolObservation> ToObservations(IEnumerable<Found> found) => found
        .GroupBy(f => f.Tool.Id)
        .Select(g => new ToolObservation(
            g.First().Tool,
            g.Any(f => f.HasExternalConnection),
            g.Any(f => f.LiveSessionProcess)))
        .ToList();

    public sealed record Found(
        RemoteTool Tool,
        int Pid,
        string ProcessName,
        bool HasExternalConnection,
        bool LiveSessionProcess = false);
}
