namespace TordaRen.Rpc.Contract.PipeSub;

public interface ICommandTarget
{
    void Add<TCommand>(Func<TCommand, Task> handler);
    void Remove<TCommand>();
}
