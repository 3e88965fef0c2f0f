namespace TordaRen.Rpc.Contract.Encryption;

public interface IMessageCipher
{
    byte[] Encrypt(Span<byte> message, SecureByteArray secureSharedKey);
    byte[] Decrypt(Span<byte> message, SecureByteArray secureSharedKey);
}
