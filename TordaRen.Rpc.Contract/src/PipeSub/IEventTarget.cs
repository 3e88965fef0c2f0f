namespace TordaRen.Rpc.Contract.PipeSub;

public interface IEventTarget
{
    void Subscribe<TEvent>(Func<TEvent, Task> handler);
    void Unsubscribe<TEvent>(Func<TEvent, Task> handler);
}
