using TordaRen.Rpc.Contract.Constants;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math.EC.Rfc7748;
using Org.BouncyCastle.Security;
using System;
using System.Security.Cryptography;

namespace TordaRen.Rpc.Contract.Encryption;

internal class SecureKeyPair : IDisposable
{
    internal SecureKeyPair()
    {
        var keyPairGen = new X25519KeyPairGenerator();
        keyPairGen.Init(new KeyGenerationParameters(new SecureRandom(), 255));
        AsymmetricCipherKeyPair keyPair = keyPairGen.GenerateKeyPair();
        var privateParams = (X25519PrivateKeyParameters)keyPair.Private;
        var publicParams = (X25519PublicKeyParameters)keyPair.Public;

        PublicKey = new byte[32];
        publicParams.Encode(PublicKey, 0);

        var pKey = new byte[32];
        privateParams.Encode(pKey, 0);
        SecretKey = SecureValue.CreateAndDisposeSource(pKey, DataProtectionScope.CurrentUser);
    }

    internal SecureValue SecretKey { get; }
    internal byte[] PublicKey { get; }

    public void Dispose()
    {
        SecretKey.Dispose();
    }

    internal SecureValue GetSharedKey(byte[] foreignPublicKey)
    {
        using var localKeyAccess = SecretKey.GetSecureByteArray();

        Span<byte> sharedRaw = stackalloc byte[32];
        X25519.ScalarMult(localKeyAccess.Buffer, foreignPublicKey, sharedRaw);

        var hash = SHA256.HashData(sharedRaw);
        return SecureValue.CreateAndDisposeSource(hash, DataProtectionScope.CurrentUser);
    }
}
