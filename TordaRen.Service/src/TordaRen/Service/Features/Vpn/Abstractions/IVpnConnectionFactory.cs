/*
 * Builds a VPN connection from a tunnel state; because TState is contravariant, a factory for the
 * base state can stand in for a factory of a derived state.
 */
using TordaRen.Service.Features.Vpn.State;

namespace TordaRen.Service.Features.Vpn.Abstractions;

internal interface IVpnConnectionFactory<in TState>
    where TState : TunnelConnectionState
{
    Task<IVpnConnection> Create(TState state, CancellationToken ct);
}
