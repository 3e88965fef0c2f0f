namespace TordaRen.Rpc.Contract.Server;

/// <summary>
/// A server part that answers the requests it is fit for.
/// </summary>
public interface IServeRequest<TRequest, TResponse>
{
    bool IsFit(TRequest request);
    Task<TResponse> Serve(TRequest request, CancellationToken token);
}
