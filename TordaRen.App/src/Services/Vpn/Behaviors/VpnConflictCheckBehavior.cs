/*
 * A connection-pipeline step that stops the connect when another VPN is found. With no conflict it
 * hands control to the next step. Otherwise it reports the conflict to the web session service,
 * shows an error box, and throws VpnConnectFaultException, which VpnErrorHandlingBehavior rethrows
 * instead of swallowing.
 */
using TordaRen.App.Services.Modals;
using TordaRen.Core.Interfaces.Connections;
using TordaRen.Core.Interfaces.Http;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Core.Interfaces.VPN.Exceptions;
using TordaRen.UI.Shared.Localization;

namespace TordaRen.App.Services.Vpn.Behaviors;

internal sealed class VpnConflictCheckBehavior : IVpnConnectionBehavior
{
    private readonly IOtherVpnDetector _otherVpnDetector;
    private readonly IWebVpnSessionService _webVpnSessionService;
    private readonly IModalService _modalService;

    public VpnConflictCheckBehavior(
        IOtherVpnDetector otherVpnDetector,
        IWebVpnSessionService webVpnSessionService,
        IModalService modalService)
    {
        _otherVpnDetector = otherVpnDetector;
        _webVpnSessionService = webVpnSessionService;
        _modalService = modalService;
    }

    public async Task<VpnConnectPipelineResult> Execute(
        VpnConnectionContext context,
        Func<CancellationToken, Task<VpnConnectPipelineResult>> next,
        CancellationToken ct)
    {
        var conflicts = await _otherVpnDetector.VpnDetected(ct);
        
        if (!conflicts)
            return await next(ct);

        // Both calls run together, and the throw happens only after both have finished.
        await Task.WhenAll(
            _webVpnSessionService.OtherVpnDetected(ct),
            _modalService.ShowErrorBox(TordaRen.App.Properties.Resources.another_vpn_active.Localized(), TordaRen.App.Properties.Resources.other_vpn_detected.Localized())
        );

        // Throwing instead of returning a failure result lets the fault reach the caller of the
        // pipeline.
        throw new VpnConnectFaultException("Another VPN is active");
    }
}
