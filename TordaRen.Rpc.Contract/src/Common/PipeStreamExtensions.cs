/*
 * Wraps named-pipe operations for the RPC layer. It reads the group SID from a pipe handle's
 * security info and turns drain and connect failures into Result values carrying
 * PipeDrainException or PipeConnectException instead of throwing. It also frames messages with a
 * 4-byte big-endian length prefix: WriteBytesWithLength sends prefix and payload from one buffer,
 * and ReadMessageLength reads that prefix, so a reader calls it before reading the body. Buffers
 * are rented from the shared ArrayPool and returned in finally blocks.
 */
using TordaRen.Rpc.Contract.Pipes;
using TordaRen.Rpc.Contract.PInvoke;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace TordaRen.Rpc.Contract.Common.Extensions;

/// <summary>
/// Provides extension methods to use with a named pipe server.
/// </summary>
public static class PipeStreamExtensions
{
    public static SecurityIdentifier GetGroupSid(this PipeStream stream)
    {
        // Asks Win32 only for the group part of the security info and discards the other outputs.
        Win32.GetSecurityInfo(
            stream.SafePipeHandle,
            SE_OBJECT_TYPE.SE_FILE_OBJECT,
            SECURITY_INFORMATION.GROUP_SECURITY_INFORMATION,
            out _,
            out var pSidGroup,
            out _,
            out _,
            out _);

        // The SecurityIdentifier is built while the handle is still open, before the using block
        // releases it.
        using (pSidGroup)
        {
            return new SecurityIdentifier(pSidGroup.DangerousGetHandle());
        }
    }

    public static Pipes.Result<bool, PipeOperationException> TryWaitForPipeDrain(this PipeStream client, Action<IOException> onBroken)
    {
        try
        {
            client.WaitForPipeDrain();
            return true;
        }
        catch (IOException exception)
        {
            // Only an IOException reaches onBroken. Every failure, this one included, is returned
            // as a PipeDrainException rather than thrown.
            onBroken(exception);
            return new PipeDrainException(exception);
        }
        catch (Exception exception)
        {
            return new PipeDrainException(exception);
        }
    }

    public static async Task<Pipes.Result<bool, PipeOperationException>> TryWaitForConnection(this PipeServerStream server, CancellationToken cancellationToken)
    {
        try
        {
            await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception)
        {
            // Cancellation lands here too: an OperationCanceledException from the token comes back
            // as a PipeConnectException result.
            return new PipeConnectException(exception);
        }
    }

    public static async Task<Pipes.Result<bool, PipeOperationException>> TryConnect(this PipeClientStream client, CancellationToken ct)
    {
        try
        {
            await client.Connect(ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception)
        {
            // As with waiting for a connection, any exception, cancellation included, becomes a
            // PipeConnectException result.
            return new PipeConnectException(exception);
        }
    }

    /// <summary>
    /// <para> Retrieves length of the message to read. </para>
    /// <para> Returns null, when read operation cannot be completed because of a timeout elapsed. </para>
    /// </summary>
    /// <param name="stream">Pipe stream to read.</param>
    /// <param name="timeout">Separate timeout for of the method.</param>
    /// <param name="cancellationToken">Common cancellation token.</param>
    /// <exception cref="IOException">Something went wrong.</exception>
    /// <exception cref="TaskCanceledException"><paramref name="cancellationToken"/> canceled.</exception>
    internal static async Task<int?> ReadMessageLength(this PipeStream stream, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // need only 4 bytes
        var bufferLength = ArrayPool<byte>.Shared.Rent(4);

        try
        {
            // The rented array may be longer than 4, so the count 4 is passed explicitly.
            var lengthBuffer = await stream.Read(bufferLength, 4, timeout, cancellationToken).ConfigureAwait(false);
            // A null buffer means the timeout elapsed. Otherwise the first four bytes decode
            // big-endian, so 00 00 01 00 gives 256.
            return lengthBuffer is null ? null : BinaryPrimitives.ReadInt32BigEndian(lengthBuffer);
        }
        finally
        {
            // The buffer returns to the pool whether the read succeeds, times out or throws.
            ArrayPool<byte>.Shared.Return(bufferLength);
        }
    }

    internal static async Task<bool> WriteBytesWithLength(this PipeStream stream, byte[] messageBytesEncrypted, CancellationToken cancellationToken)
    {
        // A 10-byte payload needs a 14-byte frame, although the rented array may be larger.
        var writeBuffer = ArrayPool<byte>.Shared.Rent(messageBytesEncrypted.Length + 4);

        // Bytes 0–3 hold the payload length alone, big-endian, and the payload is copied in from
        // offset 4.
        BinaryPrimitives.WriteInt32BigEndian(writeBuffer, messageBytesEncrypted.Length);
        Buffer.BlockCopy(messageBytesEncrypted, 0, writeBuffer, 4, messageBytesEncrypted.Length);

        try
        {
            // Only the frame length is written, never the unused tail of the rented array.
            await stream.Write(writeBuffer, messageBytesEncrypted.Length + 4, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(writeBuffer);
        }

        return true;
    }
}
