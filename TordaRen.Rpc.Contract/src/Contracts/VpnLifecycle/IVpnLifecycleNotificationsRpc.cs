using TordaRen.Rpc.Contract.Entities.Connection;

namespace TordaRen.Rpc.Contracts.VpnLifecycle;

/// <summary>
/// What the service tells the app on the app's pipe; the void members go out as notifications.
/// </summary>
public interface IVpnLifecycleNotificationsRpc
{
    Task Ping();
    void NotifyConnectionStateChanged(VpnConnectionState message);
    void NotifyTcpSessionsReset();
    void NotifyConnectionError(ConnectionErrorOccurred message);
}
