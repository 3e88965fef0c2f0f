namespace TordaRen.Rpc.Contract.Pipes;

public abstract partial class PipeOperationException
{
    protected PipeOperationException(string message, Exception exception)
        : base(message, exception, new Dictionary<string, string> { { "OriginalExceptionType", exception.GetType().FullName ?? nameof(Exception) } })
    {
        IsPipeBroken = exception is IOException;
        IsCancelled = exception is OperationCanceledException;
    }
}
