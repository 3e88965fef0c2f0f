/*
 * Sends and receives encrypted JSON over a pipe, but only with peers whose process id is known and
 * passes the key storage trust check. Reads take a length, fetch that many bytes into a pooled
 * buffer, decrypt them with the key shared with that process and deserialize. Writes serialize,
 * encrypt with the same per-process key and send the ciphertext with its length. A missing id, an
 * untrusted peer, an absent length, a null read or a null cipher result yields default or false.
 */
using System.Buffers;
using System.Text.Json;
using TordaRen.Rpc.Contract.Common;
using TordaRen.Rpc.Contract.Encryption;

namespace TordaRen.Rpc.Contract.Pipes.ReadWrite;

public sealed class PrivateReadWrite : IPrivateReadWrite
{
    private readonly IKeyStorage _keyStorage;
    private readonly IMessageCipher _messageCipher;

    public PrivateReadWrite(IKeyStorage keyStorage, IMessageCipher cipher)
    {
        _keyStorage = keyStorage;
        _messageCipher = cipher;
    }

    public async Task<T?> Read<T>(PipeStream stream, TimeSpan timeout, CancellationToken stopToken)
    {
        // Without a peer process id no shared key can be looked up, so nothing is read.
        if (stream.ForeignProcessId is not { } foreignProcessId)
            return default;

        if (!_keyStorage.IsTrusted(foreignProcessId))
            return default;

        if (await stream.ReadMessageLength(timeout, stopToken).ConfigureAwait(false) is not { } messageLength)
            return default;
        
        var bufferMessage = ArrayPool<byte>.Shared.Rent(messageLength);
        var messageBytes = await stream.Read(bufferMessage, messageLength, timeout, stopToken).ConfigureAwait(false);

        if (messageBytes is null)
            return default;

        byte[]? decrypted = null;
        try
        {
            decrypted = _keyStorage.WithSharedKey(foreignProcessId, key =>
                _messageCipher.Decrypt(bufferMessage.AsSpan(0, messageLength), key));

            return decrypted is null
                ? default
                : JsonSerializer.Deserialize<T>(decrypted);
        }
        finally
        {
            // Runs whether deserialization succeeds or throws, clearing the plaintext before the
            // pooled buffer is returned.
            SecureByteArray.Zero(decrypted);
            ArrayPool<byte>.Shared.Return(bufferMessage);
        }
    }


    public async Task<bool> Write<T>(PipeStream stream, T message, CancellationToken stopToken)
    {
        if (stream.ForeignProcessId is not { } foreignProcessId)
            return false;

        if (!_keyStorage.IsTrusted(foreignProcessId))
            return false;

        
        byte[]? messageBytes = null;
        try
        {
            messageBytes = JsonSerializer.SerializeToUtf8Bytes(message);
            if (_keyStorage.WithSharedKey(foreignProcessId, key =>
                _messageCipher.Encrypt(messageBytes, key)) is not { } encryptedWithLength)
                return false;

            return await stream.WriteBytesWithLength(encryptedWithLength, stopToken).ConfigureAwait(false);
        }
        finally
        {
            SecureByteArray.Zero(messageBytes);
        }
    }
}
