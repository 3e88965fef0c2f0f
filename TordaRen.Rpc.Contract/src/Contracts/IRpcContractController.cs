namespace TordaRen.Rpc.Contracts;

/// <summary>
/// Everything the app asks of the service over the service pipe.
/// </summary>
public interface IRpcContractController : ITordaRenServiceRpc, IVpnServiceRpc, ISettingsRpc;
