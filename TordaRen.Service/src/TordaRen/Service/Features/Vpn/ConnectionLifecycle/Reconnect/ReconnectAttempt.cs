/*
 * Signature of one reconnect try, given its reason, strategy and attempt number.
 */
namespace TordaRen.Service.Features.Vpn.ConnectionLifecycle.Reconnect;

internal delegate Task ReconnectAttempt(
    ReconnectReason reason,
    ReconnectStrategy strategy,
    int attempt,
    CancellationToken ct);
