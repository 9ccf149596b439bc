/*
 * Turns the remote tools seen running into one assessment: Remote Desktop or any tool judged to be
 * in active use gives Active, any other running tool gives Watch, and none gives Clear.
 */
namespace ScamEscape.Core.Detection;

public static class RemoteSessionAssessor
{
    /// <summary>
    ///     The synthetic RDP observation id.
    /// </summary>
    public const string RdpToolId = "rdp";

    public static RemoteAssessment Assess(IReadOnlyList<ToolObservation> running, bool injectedInputRecently,
        bool isRdpSession, ISet<string> trustedToolIds)
    {
        var active = new List<(string Id, string Name)>();
        var watch = new List<(string Id, string Name)>();

        if (isRdpSession)
        {
            active.Add((RdpToolId, "Remote Desktop"));
        }

        foreach (var obs in running.DistinctBy(o => o.Tool.Id))
        {
            var connected = obs.HasExternalConnection;
            var sessionProcess = obs.Tool.SessionProcesses is { Count: > 0 };
            // Session-process tools count only through a live session process; others need an
            // external connection plus either ActiveWhenRunning or recent injected input, so a
            // connected tool lacking both lands in watch.
            var attention = sessionProcess
                ? obs.LiveSessionProcess
                : connected && (obs.Tool.ActiveWhenRunning || injectedInputRecently);
            (attention ? active : watch).Add((obs.Tool.Id, obs.Tool.Name));
        }

        if (active.Count > 0)
        {
            return Build(RemoteLevel.Active, active, trustedToolIds);
        }

        if (watch.Count > 0)
        {
            return Build(RemoteLevel.Watch, watch, trustedToolIds);
        }

        return RemoteAssessment.Clear;
    }

    /// <summary>
    /// Trusted holds only when every reported id is in the set, so the rdp entry needs its own
    /// trust.
    /// </summary>
    private static RemoteAssessment Build(RemoteLevel level, List<(string Id, string Name)> tools,
        ISet<string> trusted) =>
        new(level, tools.Select(t => t.Name).ToList(), tools.Select(t => t.Id).ToList(),
            tools.All(t => trusted.Contains(t.Id)));
}
