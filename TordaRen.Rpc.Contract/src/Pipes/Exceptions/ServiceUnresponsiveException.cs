namespace TordaRen.Rpc.Contract.Pipes.Exceptions;

/// <summary>
/// The peer process holds the pipe but did not answer in time.
/// </summary>
public sealed class ServiceUnresponsiveException(string message, Exception? innerException = null)
    : Exception(message, innerException);
