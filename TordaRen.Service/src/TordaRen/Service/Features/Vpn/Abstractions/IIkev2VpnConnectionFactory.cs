/*
 * Adds asynchronous IKEv2 state creation from a city code, server domain and credentials,
 * producing the state type that the inherited Create accepts.
 */
using TordaRen.Service.Features.Vpn.State;

namespace TordaRen.Service.Features.Vpn.Abstractions;

internal interface IIkev2VpnConnectionFactory : IVpnConnectionFactory<Ikev2ConnectionState>
{
    Task<Ikev2ConnectionState> CreateState(string cityCode, string serverDomain, string userName, string password,
        CancellationToken ct);
}
