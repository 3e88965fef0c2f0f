/*
 * Lets callers await VPN connection readiness, with cancellation.
 */
namespace TordaRen.Service.Features.Vpn.ConnectionLifecycle;

public interface IVpnConnectionReadiness
{
    Task WaitUntilReadyAsync(CancellationToken ct);
}
