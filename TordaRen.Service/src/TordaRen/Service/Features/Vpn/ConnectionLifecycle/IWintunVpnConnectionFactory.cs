using System.Net;
using TordaRen.Service.Features.Settings;
using TordaRen.Service.Features.SplitTunneling.PerRoute;
using TordaRen.Tunnel;

namespace TordaRen.Service.Features.Vpn.ConnectionLifecycle;

internal interface IWintunVpnConnectionFactory
{
    /// <summary>
    ///     Establishes the connection's durable state, which later attempts can reuse.
    /// </summary>
    Task<WintunConnectionState> CreateState(
        string cityCode,
        string serverDomain,
        NetworkCredential credentials,
        CancellationToken ct);

    /// <param name="state">
    ///     A previously established state (see <see cref="CreateState"/>).
    /// </param>
    Task<IWintunVpnConnection> Create(
        WintunConnectionState state,
        ITunnelEngine tunnelEngine,
        IServiceSettingManager serviceSettings,
        ISplitTunnelCoordinator splitTunnelCoordinator,
        ISplitTunnelFullTunnelRouteSync fullTunnelRouteController,
        CancellationToken ct);
}
