using TordaRen.ProcessCommunication.ServiceProxy;

namespace TordaRen.Rpc.Contract.PipeSub;

public interface IQueryTarget
{
    void Add<TRequest, TResponse>(Func<TRequest, Task<TResponse>> handler) where TRequest : IQueryRequest<TResponse>;
    void Remove<TRequest, TResponse>() where TRequest : IQueryRequest<TResponse>;
}
