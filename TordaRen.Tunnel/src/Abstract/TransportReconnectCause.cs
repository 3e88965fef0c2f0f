namespace TordaRen.Tunnel.Abstract;

/// <summary>
/// Why a transport needs a reconnect — distinguishes a failed local socket from
/// other transport failures and from loss of internet reachability.
/// </summary>
public enum TransportReconnectCause
{
    /// <summary>
    /// Any failure not otherwise classified, including a server-closed ESP connection.
    /// </summary>
    TransportFailed,
    SocketFailed,
    InternetLost
}
