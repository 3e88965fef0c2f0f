using TordaRen.Rpc.Contract.Constants;
using System;
using System.Security.Cryptography;

namespace TordaRen.Rpc.Contract.Encryption;

/// <summary>
/// An ECDH P-256 key pair. The public key travels as X and Y, 32 bytes each; the private scalar is
/// kept protected.
/// </summary>
internal class SecureKeyPair : IDisposable
{
    private static readonly ECCurve Curve = ECCurve.NamedCurves.nistP256;

    internal SecureKeyPair()
    {
        using var ecdh = ECDiffieHellman.Create(Curve);
        var parameters = ecdh.ExportParameters(true);

        PublicKey = [.. parameters.Q.X!, .. parameters.Q.Y!];
        SecretKey = SecureValue.CreateAndDisposeSource(parameters.D!, DataProtectionScope.CurrentUser);
    }

    internal SecureValue SecretKey { get; }
    internal byte[] PublicKey { get; }

    public void Dispose()
    {
        SecretKey.Dispose();
    }

    /// <summary>
    /// SHA-256 over the salt followed by the raw ECDH secret; both sides pass the same salt and get the
    /// same 32-byte key.
    /// </summary>
    internal SecureValue GetSharedKey(byte[] foreignPublicKey, byte[] salt)
    {
        if (foreignPublicKey.Length != PipeStreamConfig.PublicKeyLength)
            throw new ArgumentException("Public key must be the X and Y coordinates of a P-256 point.", nameof(foreignPublicKey));

        using var localKeyAccess = SecretKey.GetSecureByteArray();
        using var local = ECDiffieHellman.Create(ToParameters(PublicKey, localKeyAccess.Buffer));
        using var foreign = ECDiffieHellman.Create(ToParameters(foreignPublicKey, null));

        var hash = local.DeriveKeyFromHash(foreign.PublicKey, HashAlgorithmName.SHA256, salt, null);
        return SecureValue.CreateAndDisposeSource(hash, DataProtectionScope.CurrentUser);
    }

    private static ECParameters ToParameters(byte[] publicKey, byte[]? privateKey) => new()
    {
        Curve = Curve,
        Q = new ECPoint { X = publicKey[..32], Y = publicKey[32..] },
        D = privateKey
    };
}
