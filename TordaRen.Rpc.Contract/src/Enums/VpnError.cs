namespace TordaRen.Rpc.Contract.Enums;

public enum VpnError
{
    UnknownVpnError = 0,
    NoInternet,
    NetworkUnavailable,
    ConnectionFailed,
    Failed,
    Message
}
