/*
 * Publishes connection errors to the RPC side asynchronously.
 */
using TordaRen.Rpc.Contract.Entities.Connection;

namespace TordaRen.Service.Features.Vpn.ConnectionLifecycle.Rpc;

public interface IVpnConnectionRpcClient
{
    Task PublishError(ConnectionErrorOccurred errorArgs);
}
