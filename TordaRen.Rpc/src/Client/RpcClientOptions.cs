namespace TordaRen.Rpc.Client;

/// <summary>
/// The public pipe an <see cref="RpcClient"/> dials.
/// </summary>
public sealed class RpcClientOptions(string pipeName)
{
    public string PipeName { get; } = pipeName;
}
