namespace TordaRen.Rpc.Contract.Entities.Connection;

/// <summary>
/// A connect call for one city, with the credentials of the kind the tunnel needs.
/// </summary>
public sealed class ConnectionRequest<T>
{
    public required string CityCode { get; init; }
    public required T Credentials { get; init; }
}
