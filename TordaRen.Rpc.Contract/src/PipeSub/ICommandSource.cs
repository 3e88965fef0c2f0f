namespace TordaRen.Rpc.Contract.PipeSub;

public interface ICommandSource
{
    Task Command<TCommand>(TCommand command, CancellationToken token = default);
}
