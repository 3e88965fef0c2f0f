using System.Security.Cryptography;
using TordaRen.IpSec.Constants;

namespace TordaRen.IpSec.Algos.Encryption;

/// <summary>
/// GCM Mode does not use padding. The additional authentication data (AAD) is sent as clear text and may include
/// all or a part of the message header, for example the ESP header.
/// </summary>
public sealed class AesGcm16 : IDisposable
{
    public const EncryptionAlgorithm EncryptionAlgorithm = Encryption.EncryptionAlgorithm.AesGcm16;
    public const int TagSize = 16;
    /// <summary>
    /// 12 = 4-byte salt (SaltSizeBytes) + 8-byte per-packet IV (IvSizeBytes).
    /// </summary>
    public const int NonceSizeBytes = 12;
    public const int SaltSizeBytes = 4;
    public const int IvSizeBytes = 8;

    private readonly AesGcm _aesGcm;

    /// <summary>
    /// The tag is fixed at 16 bytes. Decrypt throws a CryptographicException when the tag does not
    /// verify.
    /// </summary>
    public AesGcm16(ReadOnlySpan<byte> key) => _aesGcm = new AesGcm(key, TagSize);

    /// <summary>
    /// The ciphertext is the same length as the plaintext; the tag goes in its own span.
    /// </summary>
    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plainText, ReadOnlySpan<byte> aad,
        Span<byte> ciphertext, Span<byte> tag) => _aesGcm.Encrypt(nonce, plainText, ciphertext, tag, aad);

    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag,
        ReadOnlySpan<byte> aad, Span<byte> plainText) => _aesGcm.Decrypt(nonce, ciphertext, tag, plainText, aad);

    public void Dispose() => _aesGcm.Dispose();
}
