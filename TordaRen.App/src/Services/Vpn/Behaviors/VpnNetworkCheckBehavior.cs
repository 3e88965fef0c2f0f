/*
 * A connection-pipeline step that waits for internet access before handing on to the next step. If
 * access is already present it continues at once. Otherwise it sets the connection state to
 * Waiting and polls once a second for up to one minute, stopping early if the caller cancels.
 * Caller cancellation throws VpnNoInternetException. If the wait times out with no access, the
 * failure is reported, an error box is shown, and the same exception type is thrown. The connect
 * continues only once access returns.
 */
using TordaRen.App.Services.Modals;
using TordaRen.Core.Interfaces.Connections;
using TordaRen.Core.Interfaces.Diagnostics;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Core.Interfaces.VPN.Exceptions;
using TordaRen.Rpc.Contract.Enums;
using TordaRen.UI.Shared.Localization;

namespace TordaRen.App.Services.Vpn.Behaviors;

internal sealed class VpnNetworkCheckBehavior : IVpnConnectionBehavior
{
    /// <summary>
    /// Upper bound on the wait, applied through the linked token source below.
    /// </summary>
    private static readonly TimeSpan WaitForInternetTimeout = TimeSpan.FromMinutes(1);

    private readonly INetworkConnectionStatusService _networkConnectionStatusService;
    private readonly IVpnConnectionStateService _vpnConnectionStateService;
    private readonly IModalService _modalService;
    private readonly IErrorLogReporter _errorLogReporter;

    public VpnNetworkCheckBehavior(
        INetworkConnectionStatusService networkConnectionStatusService,
        IVpnConnectionStateService vpnConnectionStateService,
        IModalService modalService,
        IErrorLogReporter errorLogReporter)
    {
        _networkConnectionStatusService = networkConnectionStatusService;
        _vpnConnectionStateService = vpnConnectionStateService;
        _modalService = modalService;
        _errorLogReporter = errorLogReporter;
    }

    public async Task<VpnConnectPipelineResult> Execute(
        VpnConnectionContext context,
        Func<CancellationToken, Task<VpnConnectPipelineResult>> next,
        CancellationToken ct)
    {
        if (_networkConnectionStatusService.HasInternetAccess)
            return await next(ct);

        // Waiting is shown with the context's connect parameters while the loop below runs.
        _vpnConnectionStateService.UpdateState(
            VpnConnectionStatus.Waiting,
            null,
            context.ConnectParameters);

        // Linking to ct lets either the caller's cancellation or the timeout end the loop.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(WaitForInternetTimeout);

        while (!_networkConnectionStatusService.HasInternetAccess && !timeoutCts.IsCancellationRequested)
            await Task.Delay(TimeSpan.FromSeconds(1), timeoutCts.Token).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

        // Only the caller's token is checked here. A timeout cancels just the linked source, so it
        // falls through to the internet check below.
        if (ct.IsCancellationRequested)
            throw new VpnNoInternetException("VPN connect cancelled while waiting for internet");

        // Reached after a timeout, or when the loop stopped for another reason and access is still
        // missing. If access came back in time, this is skipped.
        if (!_networkConnectionStatusService.HasInternetAccess)
        {
            _errorLogReporter.Report("connection_failed", new Dictionary<string, object>
            {
                ["message"] = "No internet access while connecting to VPN",
                ["has_internet"] = false,
            });

            await _modalService.ShowErrorBox(
                TordaRen.App.Properties.Resources.check_internet_connection.Localized(),
                TordaRen.App.Properties.Resources.no_internet_connection.Localized());
            throw new VpnNoInternetException("No internet access while connecting to VPN");
        }

        return await next(ct);
    }
}
