namespace TordaRen.Rpc.Contract.Factory;

/// <summary>
/// Equality compares both arrays by reference, so equal contents alone don't make responses equal.
/// </summary>
public record struct PublicResponse(uint Version, string[] PrivatePipeNames, byte[] PublicKey);
