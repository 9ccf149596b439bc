using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ScamEscape.Core;

namespace ScamEscape.Service;

/// <summary>
/// Retries alert POSTs that failed because the machine was offline (PendingCount > 0). Nudged by the
/// network-restored event, and polls every 60s as a backstop.
/// </summary>
public sealed class AlertRetryService : BackgroundService
{
    private readonly RelayClient _relay;
    private readonly ILogger<AlertRetryService> _log;
    /// <summary>
    /// Starts at zero. Each Nudge adds one count, so several nudges give several passes.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);

    public AlertRetryService(RelayClient relay, ILogger<AlertRetryService> log)
    {
        _relay = relay;
        _log = log;
    }

    public void Nudge() => _wake.Release();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Only transitions to available wake the loop. Losing the network never triggers a pass.
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged +=
            (_, e) => { if (e.IsAvailable) Nudge(); };

        while (!stoppingToken.IsCancellationRequested)
        {
            // Wait for a nudge or the 60s backstop tick, then give network/Wi-Fi ~15s to come up on
            // a cold boot — Available-but-not-connectable is exactly when the first POST fails.
            if (await _wake.WaitAsync(TimeSpan.FromSeconds(60), stoppingToken).ConfigureAwait(false))
                await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken).ConfigureAwait(false);
            try
            {
                // The backstop tick does no work when nothing is pending or no network is
                // reported.
                if (_relay.PendingCount > 0 && System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                    await _relay.RetryPendingAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Only the message is logged and the loop carries on. Cancellation is not caught,
                // so it ends ExecuteAsync.
                _log.LogWarning("Alert retry failed: {Error}", ex.Message);
            }
        }
    }
}
