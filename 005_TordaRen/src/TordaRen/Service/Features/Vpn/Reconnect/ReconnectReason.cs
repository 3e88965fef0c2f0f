namespace TordaRen.Service.Features.Vpn.Reconnect;

/// <summary>
/// Signature shared by the reconnect handlers, which take a reason and a token.
/// </summary>
internal delegate Task ReconnectProcedure(ReconnectReason reason, CancellationToken ct);

internal enum ReconnectReason
{
    None,
    NetworkChanged,
    SystemResumed,
    TransportSocketFailed,
    TransportDead,
    InternetLost,
    FallbackTick,
}
