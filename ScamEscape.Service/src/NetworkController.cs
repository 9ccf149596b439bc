using System.ComponentModel;
using System.Diagnostics;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;

namespace ScamEscape.Service;

/// <summary>
/// Turns the internet off and on by switching network adapters with netsh. Only adapters this
/// service turned off are recorded and turned back on; adapters the family or Windows turned off
/// are never touched.
/// </summary>
public sealed class NetworkController(ProtectionStore store, ILogger<NetworkController> log)
{
    public bool IsOffByUs => store.State.DisabledAdapters.Count > 0;

    /// <summary>Turns off every adapter that is up (not loopback or tunnel); returns how many.</summary>
    public int TurnOff()
    {
        var up = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .Select(n => n.Name)
            .ToList();
        var off = up.Where(name => SetAdmin(name, "disabled")).ToList();
        store.UpdateState(s => s with { DisabledAdapters = s.DisabledAdapters.Union(off).ToList() });
        log.LogWarning("Internet turned off: {Adapters}", string.Join(", ", off));
        return off.Count;
    }

    /// <summary>Turns back on the adapters this service turned off, and forgets those that came back.</summary>
    public (int Restored, int StillOff) TurnOn()
    {
        var back = store.State.DisabledAdapters.Where(name => SetAdmin(name, "enabled")).ToList();
        var state = store.UpdateState(s => s with { DisabledAdapters = s.DisabledAdapters.Except(back).ToList() });
        log.LogInformation("Internet turned back on: {Adapters}; still off: {StillOff}",
            string.Join(", ", back), string.Join(", ", state.DisabledAdapters));
        return (back.Count, state.DisabledAdapters.Count);
    }

    private bool SetAdmin(string adapter, string admin)
    {
        try
        {
            using var netsh = Process.Start(new ProcessStartInfo("netsh",
                $"interface set interface name=\"{adapter}\" admin={admin}")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            })!;
            string output = netsh.StandardOutput.ReadToEnd();
            netsh.WaitForExit();
            if (netsh.ExitCode == 0) return true;
            log.LogWarning("netsh could not set {Adapter} {Admin}: {Output}", adapter, admin, output.Trim());
        }
        catch (Win32Exception ex)
        {
            log.LogError("netsh could not be started: {Error}", ex.Message);
        }
        return false;
    }
}
