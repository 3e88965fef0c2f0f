/*
 * Read-only server lists: all servers, public servers, and public servers sorted by location.
 */
using TordaRen.Contract.Entities.Server;

namespace TordaRen.Core.Interfaces.VPN;

public interface IVpnServerProvider
{
    IReadOnlyList<VpnServer> AllServers { get; }
    IReadOnlyList<VpnServer> PublicServers { get; }
    IReadOnlyList<VpnServer> SortedByLocationPublicServers { get; }
}
