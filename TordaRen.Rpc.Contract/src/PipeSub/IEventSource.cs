namespace TordaRen.Rpc.Contract.PipeSub;

public interface IEventSource
{
    Task Publish<TEvent>(TEvent eventData, CancellationToken token = default);
}
