namespace TordaRen.Rpc.Contract.Pipes.Shared;

public interface IWrite
{
    Task<bool> Write<T>(PipeStream stream, T message, CancellationToken cancellationToken);
}
