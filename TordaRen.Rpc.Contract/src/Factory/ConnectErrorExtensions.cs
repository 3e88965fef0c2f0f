/*
 * Maps each ConnectError value to the log level used to report it, so the severity of every
 * connect failure is chosen in one place.
 */
using Microsoft.Extensions.Logging;

namespace TordaRen.Rpc.Contract.Factory;

internal static class ConnectErrorExtensions
{
    /// <summary>
    /// Cancellations mostly drop to Trace and public-side faults to Debug, while trust and
    /// private-connect failures rise to Error. None and any value not listed both yield
    /// LogLevel.None, at which nothing is written.
    /// </summary>
    internal static LogLevel ToLogLevel(this ConnectError error) =>
        error switch
        {
            ConnectError.None => LogLevel.None,
            ConnectError.PublicConnectError => LogLevel.Debug,
            ConnectError.PublicConnectCancelled => LogLevel.Trace,
            ConnectError.MirrorConnectError => LogLevel.Warning,
            ConnectError.MirrorConnectCancelled => LogLevel.Trace,
            ConnectError.ConnectionUnknown => LogLevel.Warning,
            ConnectError.NotTrusted => LogLevel.Error,
            ConnectError.WasUntrusted => LogLevel.Information,
            ConnectError.PublicWriteError => LogLevel.Debug,
            ConnectError.PublicWriteCancelled => LogLevel.Trace,
            ConnectError.PublicReadError => LogLevel.Debug,
            ConnectError.PublicReadCancelled => LogLevel.Trace,
            ConnectError.PublicWaitForDrainError => LogLevel.Debug,
            ConnectError.SuppliedPublicKeyIsInvalid => LogLevel.Information,
            ConnectError.TrustCouldNotBeEstablished => LogLevel.Warning,
            ConnectError.PrivateConnectError => LogLevel.Error,
            ConnectError.PrivateConnectCancelled => LogLevel.Debug,
            ConnectError.ConnectedSetZero => LogLevel.Error,
            ConnectError.ConnectedSetUnableToEnter => LogLevel.Warning,
            _ => LogLevel.None
        };
}
