using TordaRen.Core.Interfaces.Http.WebApi;
using TordaRen.Core.Interfaces.Network;
using TordaRen.Infrastructure.Http.DataCenter;

namespace TordaRen.Infrastructure.Services.Network;

/// <summary>
/// Service that checks if backend servers are available by requesting the vpn server list
/// </summary>
public sealed class BackendServersAvailabilityService(
    IDataCenterService dataCenterService,
    IWebInternalService webInternalService) : IBackendServersAvailabilityService
{
    private static readonly TimeSpan _serversAvailabilityCheckTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Checks if backend servers are available
    /// </summary>
    /// <returns>True if the backend responds in time, false otherwise</returns>
    public async Task<bool> AreBackendServersAvailableAsync()
    {
        try
        {
            // Gateways are reloaded only when none is selected, and that reload has its own 5
            // second limit, so a full check can take about 10 seconds.
            if (dataCenterService.CurrentGateway is null)
            {
                using var reloadCts = new CancellationTokenSource(_serversAvailabilityCheckTimeout);
                await dataCenterService.ReloadAvailableGatewaysAsync(reloadCts.Token);
            }

            using var timeoutCts = new CancellationTokenSource(
                _serversAvailabilityCheckTimeout);

            var response = await webInternalService.GetVpnServers(timeoutCts.Token).ConfigureAwait(false);

            // Any exception, including the timeout's cancellation, is reported as unavailable
            // rather than thrown.
            return response != null;
        }
        catch
        {
            return false;
        }
    }
}
