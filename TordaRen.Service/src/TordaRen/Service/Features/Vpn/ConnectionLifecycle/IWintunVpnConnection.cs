namespace TordaRen.Service.Features.Vpn.ConnectionLifecycle;

internal interface IWintunVpnConnection : IAsyncDisposable
{
    /// <summary>
    ///     Whether the tunnel's underlying transport must be rebuilt so that routes pinned to a
    ///     physical adapter keep pointing at the address that adapter actually has.
    /// </summary>
    bool MustReconnectToUpdateRoute(
        [System.Diagnostics.CodeAnalysis.NotNullWhen(false)] out Infrastructure.PhysicalRoute? route);

    /// <summary>
    ///     Rebuilds the tunnel transport in place without a full disconnect/connect cycle.
    /// </summary>
    Task<bool> ReconnectTransport(System.Net.IPAddress mobikeLocalIp, CancellationToken ct);
}
