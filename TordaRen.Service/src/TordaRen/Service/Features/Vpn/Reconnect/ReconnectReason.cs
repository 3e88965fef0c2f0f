namespace TordaRen.Service.Features.Vpn.Reconnect;

/// <summary>
/// Signature shared by the reconnect handlers, which take a reason and a token.
/// </summary>
internal delegate Task ReconnectProcedure(ReconnectReason reason, CancellationToken ct);

internal enum ReconnectReason
{
    None,
    // A periodic re-check with nothing observed to have failed: the lowest priority, since the mailbox
    // keeps the highest-valued reason posted.
    FallbackTick,
    NetworkChanged,
    SystemResumed,
    TransportSocketFailed,
    TransportDead,
    InternetLost,
}
