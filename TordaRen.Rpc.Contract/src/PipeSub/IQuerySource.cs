using TordaRen.ProcessCommunication.ServiceProxy;

namespace TordaRen.Rpc.Contract.PipeSub;

public interface IQuerySource
{
    Task<TResponse> Query<TResponse>(IQueryRequest<TResponse> request, CancellationToken token = default);
}
