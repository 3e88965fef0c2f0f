namespace TordaRen.Rpc.Contract.Factory;

public enum ConnectError
{
    None = 0,
    PublicConnectError,
    PublicConnectCancelled,
    MirrorConnectError,
    MirrorConnectCancelled,
    ConnectionUnknown,
    NotTrusted,
    WasUntrusted,
    PublicWriteError,
    PublicWriteCancelled,
    PublicReadError,
    PublicReadCancelled,
    PublicWaitForDrainError,
    SuppliedPublicKeyIsInvalid,
    TrustCouldNotBeEstablished,
    PrivateConnectError,
    PrivateConnectCancelled,
    ConnectedSetZero,
    ConnectedSetUnableToEnter
}
