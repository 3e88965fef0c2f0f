/*
 * Extends the shared tunnel connection state with the IKEv2 user name and password. City, domain,
 * server IP and physical route are passed to the base constructor.
 */
using TordaRen.Service.Infrastructure;
using System.Net;

namespace TordaRen.Service.Features.Vpn.State;

internal sealed class Ikev2ConnectionState : TunnelConnectionState {

    public Ikev2ConnectionState(string cityCode, string serverDomain, string userName, string password, IPAddress serverIp, PhysicalRoute physicalRoute)
        : base(cityCode, serverDomain, serverIp, physicalRoute) {
        UserName = userName;
        Password = password;
    }

    public string UserName { get; }
    public string Password { get; }

}
