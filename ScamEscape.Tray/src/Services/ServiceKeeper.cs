/*
 * A thread-pool timer checks the ScamEscapeService Windows service every ten seconds and restarts
 * it when it is stopped but not disabled, waiting up to fifteen seconds for it to run; checks
 * never overlap.
 */
using System.ServiceProcess;

namespace ScamEscape.Tray.Services;

/// <summary>
/// Starts the protection service again if something stopped it. A service that
/// has been disabled is left alone.
/// </summary>
internal sealed class ServiceKeeper : IDisposable
{
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(10);
    private readonly Timer _timer;
    /// <summary>
    /// 0 or 1, swapped with Interlocked so an overlapping callback returns at once; a check can
    /// outlast the ten-second period.
    /// </summary>
    private int _busy;

    public ServiceKeeper()
    {
        // The first check runs ten seconds after construction.
        _timer = new Timer(_ => Check(), null, Every, Every);
    }

    private void Check()
    {
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            using var sc = new ServiceController("ScamEscapeService");
            // Any state but Stopped, including starting or stopping, is left alone.
            if (sc.Status != ServiceControllerStatus.Stopped) return;
            if (sc.StartType == ServiceStartMode.Disabled)
            {
                Log.Warn("Service is stopped and disabled; can't start it");
                return;
            }

            Log.Warn("Service was stopped; starting it again");
            sc.Start();
            // A timeout here throws and is logged by the general catch below.
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
            Log.Info("Service is running again");
        }
        catch (InvalidOperationException e) when (
            e.InnerException is System.ComponentModel.Win32Exception
            { NativeErrorCode: 1060 })
        {
            // The service was never installed; nothing to keep.
        }
        catch (Exception e)
        {
            Log.Warn("Couldn't restart the service: " + e.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    public void Dispose() => _timer.Dispose();
}
