/*
 * Declares connection session calls. Connect, Reconnect and Switch each take a request plus an
 * array of gateway strings and yield ServerCredentials, while Disconnect and OtherVpnDetected
 * return only a Task.
 */
using TordaRen.Contract.Entities.Authentication;
using TordaRen.Contract.Request;

namespace TordaRen.Core.Interfaces.Http;

public interface IWebVpnSessionService
{
    Task<ServerCredentials> GetConnectInfo(ConnectInfoRequest request, string[] apiGateways, CancellationToken cancellationToken = default);
    Task<ServerCredentials> Reconnect(ConnectInfoRequest request, string[] apiGateways, CancellationToken cancellationToken = default);
    Task<ServerCredentials> Switch(SwitchInfoRequest request, string[] apiGateways, CancellationToken cancellationToken = default);
    Task Disconnect(CancellationToken cancellationToken = default);
    Task OtherVpnDetected(CancellationToken cancellationToken = default);
}
