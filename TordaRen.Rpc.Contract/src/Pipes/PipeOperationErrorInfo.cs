using TordaRen.Rpc.Contract.Factory;

namespace TordaRen.Rpc.Contract.Pipes;

/// <summary>
/// Why a client exchange failed: the connect attempts that were refused, or the exception raised once
/// connected, with the peer it was connected to.
/// </summary>
public sealed class PipeOperationErrorInfo
{
    public PipeException? LastException { get; private set; }
    public ProcessLogInfo? ForeignInfo { get; set; }
    public ConnectErrorInfo[] ConnectErrors { get; set; } = [];

    public PipeOperationErrorInfo SetLastException(Exception exception)
    {
        LastException = exception as PipeException ?? new PipeReadException(exception);
        return this;
    }

    public override string ToString() =>
        LastException is null
            ? $"not connected: {string.Join(", ", ConnectErrors.Select(e => e.ToTrailString()))}"
            : $"{LastException.GetType().Name}: {LastException.Message} ({ForeignInfo})";
}
