namespace TordaRen.ProcessCommunication.ServiceProxy;

/// <summary>
/// Marks a query sent over the pipe bus; the type argument names the response it is answered with.
/// </summary>
public interface IQueryRequest<TResponse>
{
}
