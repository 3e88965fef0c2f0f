namespace TordaRen.Rpc.Contract.Pipes.Shared;

public interface IRead
{
    Task<T?> Read<T>(PipeStream stream, TimeSpan timeout, CancellationToken cancellationToken);
}
