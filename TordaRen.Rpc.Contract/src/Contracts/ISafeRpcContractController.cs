namespace TordaRen.Rpc.Contracts;

/// <summary>
/// The service contract with failures handled for the caller; <see cref="OnException"/> adds a callback for them.
/// </summary>
public interface ISafeRpcContractController : IRpcContractController
{
    IRpcContractController OnException(Action<Exception>? action);
}
