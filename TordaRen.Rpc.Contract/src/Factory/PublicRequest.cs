namespace TordaRen.Rpc.Contract.Factory.Data;

/// <summary>
/// Record equality compares the arrays by reference, not by their bytes. The salt is mixed into
/// the shared key; the older bus sends it empty.
/// </summary>
public record PublicRequest(byte[] PublicKey, byte[] Salt);
