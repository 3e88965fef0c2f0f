namespace TordaRen.Rpc.Contract.Entities.Connection;

public sealed class VpnCredentials
{
    public required string UserName { get; init; }
    public required string Password { get; init; }
    public AsaInfo[] Servers { get; init; } = [];
}
