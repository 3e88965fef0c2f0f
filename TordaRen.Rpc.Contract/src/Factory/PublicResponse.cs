namespace TordaRen.Rpc.Contract.Factory.Data;

/// <summary>
/// Equality compares the arrays by reference, so equal contents alone don't make responses equal.
/// </summary>
public record struct PublicResponse(uint Version, string[] PrivatePipeNames, byte[] PublicKey, byte[]? Salt);
