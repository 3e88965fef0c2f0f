/*
 * Turns a reconnect reason into two flags: whether to force a full reconnect and whether to use
 * MOBIKE.
 */
namespace TordaRen.Service.Features.Vpn.ConnectionLifecycle.Reconnect;

internal readonly record struct ReconnectStrategy(
    bool ForceReconnect,
    bool UseMobike
)
{
    /// <summary>
    /// Only NetworkChanged avoids forcing, and only TransportDead skips MOBIKE; any other reason
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    public static ReconnectStrategy FromReason(ReconnectReason reason) => reason switch
    {
        ReconnectReason.NetworkChanged => new ReconnectStrategy(
            ForceReconnect: false,
            UseMobike: true
        ),
        ReconnectReason.SystemResumed => new ReconnectStrategy(
            ForceReconnect: true,
            UseMobike: true
        ),
        ReconnectReason.TransportDead => new ReconnectStrategy(
            ForceReconnect: true,
            UseMobike: false
        ),
        _ => throw new ArgumentOutOfRangeException(nameof(reason)),
    };

    /// <summary>
    /// Gives the same flags as TransportDead, whatever this instance holds.
    /// </summary>
    public ReconnectStrategy ForRetry() => new(
        ForceReconnect: true,
        UseMobike: false
    );
}
