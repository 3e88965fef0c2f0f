/*
 * Encrypts and decrypts messages with AES in ECB mode and PKCS7 padding, creating a new Aes
 * instance from the caller's shared key on each call.
 */
using System.Security.Cryptography;

namespace TordaRen.Rpc.Contract.Encryption;

/// <summary>
///     AES encryption
/// </summary>
public sealed class AesMessageCipher : IMessageCipher
{
    // 16 random bytes
    private static readonly byte[] IV =
    [
        0x0F, 0x23, 0x23, 0x71,
        0xEF, 0xDA, 0xB9, 0x8E,
        0x43, 0x36, 0xC1, 0x43,
        0x2F, 0xD9, 0xB0, 0xB0,
    ];

    /// <inheritdoc />
    public byte[] Decrypt(Span<byte> message, SecureByteArray secureSharedKey)
    {
        using Aes aes = Aes.Create();
        // The Aes key setter accepts only 16, 24 or 32 bytes, so the shared key buffer must have
        // one of these lengths.
        aes.Key = secureSharedKey.Buffer;
        aes.IV = IV;

        return aes.DecryptEcb(message, PaddingMode.PKCS7);
    }

    /// <inheritdoc />
    public byte[] Encrypt(Span<byte> message, SecureByteArray secureSharedKey)
    {
        using Aes aes = Aes.Create();
        aes.Key = secureSharedKey.Buffer;
        aes.IV = IV;

        // PKCS7 always pads up to the next whole 16-byte block: a 20-byte message becomes 32
        // bytes, and a 16-byte message also becomes 32.
        return aes.EncryptEcb(message, PaddingMode.PKCS7);
    }
}
