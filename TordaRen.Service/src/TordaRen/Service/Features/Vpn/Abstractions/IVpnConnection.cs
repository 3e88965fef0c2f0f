/*
 * A live VPN connection: awaitable readiness and engine-death tasks, a reconnect-request event,
 * preparation for final teardown, and asynchronous disposal.
 */
using TordaRen.Service.Features.Vpn.Reconnect;

namespace TordaRen.Service.Features.Vpn.Abstractions;

internal interface IVpnConnection : IAsyncDisposable
{
    Task WaitUntilCarriesTraffic(CancellationToken ct);

    Task PrepareForFinalTeardown();

    Task EngineDied { get; }

    event EventHandler<ReconnectReason>? ReconnectRequested;

    ConnectionDescriptor Descriptor { get; }

    /// <summary>
    /// The result is one of the two ReconnectOutcome values: Settled or RebuildRequired.
    /// </summary>
    Task<ReconnectOutcome> TryReconnectInPlace(ReconnectReason reason,
        bool force, CancellationToken ct);
}
