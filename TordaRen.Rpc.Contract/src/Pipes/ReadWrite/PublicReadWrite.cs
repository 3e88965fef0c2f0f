/*
 * Sends and receives plain JSON over a pipe with the same length-then-body framing as the
 * encrypted variant, but without any peer identity or trust check.
 */
using System.Buffers;
using System.Text.Json;
using TordaRen.Rpc.Contract.Common;
using TordaRen.Rpc.Contract.Encryption;

namespace TordaRen.Rpc.Contract.Pipes.ReadWrite;

public sealed class PublicReadWrite : IPublicReadWrite
{
    public async Task<T?> Read<T>(PipeStream stream, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (await stream.ReadMessageLength(timeout, cancellationToken).ConfigureAwait(false) is not { } messageLength)
            return default;
        
        var buffer = ArrayPool<byte>.Shared.Rent(messageLength);
        try
        {
            var messageBytes = await stream.Read(buffer, messageLength, timeout, cancellationToken).ConfigureAwait(false);
            // A rented array can be larger than messageLength (a request for 100 bytes may return
            // 128), so only the first messageLength bytes are deserialized. A null read yields
            // default.
            return DeserializeReadBytes<T>(messageBytes, messageLength);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }


    public async Task<bool> Write<T>(PipeStream stream, T message, CancellationToken cancellationToken)
    {
        // The UTF-8 JSON bytes are sent unchanged, and the returned bool reports whether the
        // framed write succeeded.
        var messageBytes = JsonSerializer.SerializeToUtf8Bytes(message);

        return await stream.WriteBytesWithLength(messageBytes, cancellationToken).ConfigureAwait(false);
    }

    private static T? DeserializeReadBytes<T>(byte[]? messageBytes, int messageLength)
    {
        return messageBytes is not null ? JsonSerializer.Deserialize<T?>(messageBytes.AsSpan(0, messageLength)) : default;
    }
}
