/*
 * Implements Diffie-Hellman over the fixed 2048-bit MODP group with generator 2. Keys are
 * exchanged as big-endian byte arrays of exactly 256 bytes. GenerateKeyPair draws a random private
 * exponent and derives the public value from it. The private bytes are later passed back, with the
 * peer's public value, to ComputeSharedSecret. Both methods finish through ToBigEndian, so every
 * output is left-padded with zeros to the same fixed length.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace TordaRen.IpSec.Algos.Dh;

/// <summary>
/// 2048-bit MODP Group 14 (RFC 3526 §3).
/// </summary>
internal static class DhGroup14
{
    public const DhGroup DhGroup = Dh.DhGroup.Modp2048;
    /// <summary>
    /// This is 2048 bits divided by 8; p is below 2^2048, so every value reduced mod p fits in this
    /// many bytes.
    /// </summary>
    public const int KeySizeBytes = 256;

    private static readonly BigInteger Prime;
    private static readonly BigInteger Generator;

    static DhGroup14()
    {
        Generator = new BigInteger(2);

        // RFC 3526 2048-bit MODP Group 14 prime (big-endian hex).
        // The matching private key MUST consist of random bytes generated with a cryptographically secure source.
        Prime = new BigInteger(Convert.FromHexString(
            "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AACAA68FFFFFFFFFFFFFFFF"),
            isUnsigned: true, isBigEndian: true);
    }

    /// <summary>Returns (privateKey, publicKey) in big-endian, zero-padded to KeySizeBytes (256 bytes).</summary>
    public static (byte[] priv, byte[] pub) GenerateKeyPair()
    {
        Span<byte> randomBytes = stackalloc byte[KeySizeBytes];
        // The next line reduces these 256 random bytes modulo p-2 and adds one, which maps any
        // draw into [1, p-2].
        RandomNumberGenerator.Fill(randomBytes);

        // Private key must be in [1, p-2].
        var priv = new BigInteger(randomBytes, isBigEndian: true, isUnsigned: true) % (Prime - 2) + 1;
        var pub = BigInteger.ModPow(Generator, priv, Prime);

        return (ToBigEndian(priv, KeySizeBytes), ToBigEndian(pub, KeySizeBytes));
    }

    /// <summary>
    /// Compute peerPub^localPriv mod p, big-endian, zero-padded to KeySizeBytes.
    /// </summary>
    public static byte[] ComputeSharedSecret(ReadOnlySpan<byte> localPriv, ReadOnlySpan<byte> peerPub)
    {
        var priv = new BigInteger(localPriv, isBigEndian: true, isUnsigned: true);
        var pub = new BigInteger(peerPub, isBigEndian: true, isUnsigned: true);

        // This rejects 0, 1, p-1 and anything at or above p; p-1 raised to any exponent gives only
        // 1 or p-1, which would fix the shared secret.
        if (pub <= BigInteger.One || pub >= Prime - BigInteger.One)
            throw new System.Security.Cryptography.CryptographicException(
                "DH peer public key is outside valid range [2, p-2]");

        var secret = BigInteger.ModPow(pub, priv, Prime);
        return ToBigEndian(secret, KeySizeBytes);
    }

    /// <summary>
    /// A value whose top byte is zero, such as one with 255 significant bytes, gets one leading
    /// zero byte so the array is 256 bytes long; the number it encodes is unchanged.
    /// </summary>
    private static byte[] ToBigEndian(BigInteger v, int length)
    {
        var raw = v.ToByteArray(isBigEndian: true, isUnsigned: true);

        if (raw.Length == length) return raw;

        if (raw.Length > length)
            throw new InvalidOperationException("DH value exceeds key size");

        var padded = new byte[length];

        raw.CopyTo(padded, length - raw.Length);

        return padded;
    }
}
