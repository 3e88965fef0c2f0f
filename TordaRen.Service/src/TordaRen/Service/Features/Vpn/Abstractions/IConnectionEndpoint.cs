/*
 * An endpoint, named by city code and domain, that opens a VPN connection, plus a task that
 * signals a server-initiated disconnect.
 */
namespace TordaRen.Service.Features.Vpn.Abstractions;

internal interface IConnectionEndpoint
{
    string CityCode { get; }

    string Domain { get; }

    Task<IVpnConnection> Connect(CancellationToken ct);
}

internal interface IServerDisconnectReporting
{
    Task ServerInitiatedDisconnect { get; }

}
