namespace TordaRen.Rpc.Contract.Enums;

/// <summary>
/// Connection state shared by the service and the app over RPC; Disconnected is the default.
/// </summary>
public enum VpnConnectionStatus
{
    Disconnected = 0,
    Connecting,
    Connected,
    Disconnecting,
    GettingCredentials,
    CancellingConnection,
    Cancelling,
    Requesting,
    Reconnecting,
    TimedOutReconnecting,
    Interrupted,
    Degraded,
    Paused,
    VpnPaused,
    Waiting,
    Unreachable,
    Failed,
    Error,
    ConnectionError,
    RebootRequired,
    Defined,
    Idle
}
