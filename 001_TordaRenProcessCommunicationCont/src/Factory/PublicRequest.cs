namespace TordaRen.Rpc.Contract.Factory;

/// <summary>
/// Record equality compares the key array by reference, not by its bytes.
/// </summary>
public record PublicRequest(byte[] PublicKey);
