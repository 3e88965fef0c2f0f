/*
 * Wraps AES in CBC mode with a fixed key, encrypting and decrypting whole blocks with an IV
 * supplied on each call.
 */
using System.Security.Cryptography;
using TordaRen.IpSec.Constants;

namespace TordaRen.IpSec.Algos.Encryption;

/// <summary>
/// Encryption with AES-128 or AES-256 in CBC mode, using a 16-byte Initialization Vector.
/// </summary>
public sealed class AesCbc : IDisposable
{
    public const EncryptionAlgorithm EncryptionAlgorithm = Encryption.EncryptionAlgorithm.AesCbc;
    public const int KeyLength128 = 128;
    public const int KeyLength256 = 256;

    public const int KeySizeBytes128 = KeyLength128 / 8;
    public const int KeySizeBytes256 = KeyLength256 / 8;

    private readonly Aes _aes;

    /// <summary>
    /// The key length selects AES-128 or AES-256 (16 or 32 bytes).
    /// </summary>
    public AesCbc(ReadOnlySpan<byte> key)
    {
        _aes = Aes.Create();
        _aes.Key = key.ToArray();
        _aes.Mode = CipherMode.CBC;
        // No padding is added or removed, so inputs must already be a multiple of the 16-byte
        // block; EspSession adds its own trailer padding.
        _aes.Padding = PaddingMode.None;
    }

    public void Encrypt(ReadOnlySpan<byte> iv, ReadOnlySpan<byte> plainText, Span<byte> destination) =>
        _aes.EncryptCbc(plainText, iv, destination, PaddingMode.None);

    public void Decrypt(ReadOnlySpan<byte> iv, ReadOnlySpan<byte> ciphertext, Span<byte> destination) =>
        _aes.DecryptCbc(ciphertext, iv, destination, PaddingMode.None);

    public void Dispose() => _aes.Dispose();
}
