/*
 * Runs the client side of a pipe handshake, keyed throughout by the server process id reported for
 * the public pipe. After connecting it rejects untrusted PIDs, then serves a mirror pipe that must
 * be dialed by that same PID before any key material is sent. It exchanges its public key and
 * 16-byte salts, records trust only for a PID not yet trusted, and wraps the first named private
 * pipe in an AES-GCM stream using the stored shared key. The public pipe is disposed on every
 * path.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using TordaRen.Rpc.Contract.Common.Data;
using TordaRen.Rpc.Contract.Constants;
using TordaRen.Rpc.Contract.Encryption;
using TordaRen.Rpc.Contract.Factory;
using TordaRen.Rpc.Contract.Factory.Data;
using TordaRen.Rpc.Contract.Pipes;
using TordaRen.Rpc.Contract.Pipes.ReadWrite;
using TordaRen.Rpc.Crypto;
using TordaRen.Rpc.Handshake.Interfaces;

namespace TordaRen.Rpc.Handshake;

/// <summary>
/// Client-side handshake: dial public pipe, exchange pubkey + salt, attach mirror pipe, then the AES-GCM private duplex.
/// </summary>
/// <param name="keyStorage">Local + trusted public-key metadata.</param>
/// <param name="publicReadWrite">Handshake request/response I/O on the claimed public pipe.</param>
/// <param name="transport">Abstracts actual pipe dialing for testability.</param>
internal sealed class RpcHandshakeClient(
    IKeyStorage keyStorage,
    IPublicReadWrite publicReadWrite,
    IRpcHandshakeTransport transport)
    : IRpcHandshakeClient
{
    public async Task<RpcHandshakeResult> Connect(string publicPipeName, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(publicPipeName);

        var publicPipe = transport.CreatePublicPipe(publicPipeName);
        try
        {
            // The timeout applies only to connecting; later reads use their own read timeout and
            // the caller's token.
            using var connectTimeout = new CancellationTokenSource(PipeStreamConfig.ClientPublicTimeoutConnect);
            using var combined = CancellationTokenSource.CreateLinkedTokenSource(
                connectTimeout.Token, cancellationToken);
            await transport.ConnectPublicPipe(publicPipe, combined.Token).ConfigureAwait(false);

            // This PID drives the untrust check, the mirror comparison, trust storage and the
            // shared-key lookup.
            var serverPid = transport.GetPublicPipeForeignProcessId(publicPipe)
                            ?? throw new InvalidOperationException("RPC handshake: server PID unavailable on public pipe.");

            // The untrust guard runs before the pubkey exchange and before any shared-key lookup.
            if (keyStorage.IsUntrusted(serverPid))
            {
                throw new InvalidOperationException($"RPC handshake: server PID {serverPid} is in the untrust bag.");
            }

            // The mirror check finishes before the request is written, so a server whose mirror
            // dialer has a different PID never receives the client's public key.
            await ServeMirror(publicPipe, serverPid, cancellationToken).ConfigureAwait(false);

            // The server salt must also be 16 bytes, so the combined salt passed to TryTrust is
            // always 32 bytes.
            var clientSalt = RandomNumberGenerator.GetBytes(16);
            var clientPubKey = keyStorage.GetLocalPublicKey();

            var writeOk = await publicReadWrite.Write(
                publicPipe,
                new PublicRequest(clientPubKey, clientSalt),
                cancellationToken).ConfigureAwait(false);
            if (!writeOk)
            {
                throw new InvalidOperationException("RPC handshake: PublicRequest write returned false.");
            }

            var response = await publicReadWrite.Read<PublicResponse?>(
                    publicPipe,
                    PipeStreamConfig.PublicTimeoutRead,
                    cancellationToken)
                .ConfigureAwait(false);

            if (response is null)
            {
                throw new InvalidOperationException("RPC handshake: PublicResponse missing.");
            }

            // Only the first private pipe name is used, and it must be non-empty; any further
            // names are ignored.
            if (response.Value.PrivatePipeNames is null || response.Value.PrivatePipeNames.Length == 0 ||
                string.IsNullOrEmpty(response.Value.PrivatePipeNames[0]))
            {
                throw new InvalidOperationException("RPC handshake: PublicResponse has no private pipe name.");
            }

            var serverSalt = response.Value.Salt;
            if (serverSalt is null || serverSalt.Length != 16)
            {
                throw new InvalidOperationException("RPC handshake: server salt missing or wrong length.");
            }

            var psid = transport.GetPublicPipeGroupSid(publicPipe);

            var combinedSalt = HandshakeSaltCombiner.Combine(clientSalt, response.Value.Salt!);

            // Trust is only established when the local cache lacks this PID.
            if (!keyStorage.IsTrusted(serverPid))
            {
                // For an already trusted PID, the received pubkey and combined salt go unused, and
                // the length check runs only on this first-trust path.
                if (response.Value.PublicKey.Length != PipeStreamConfig.PublicKeyLength)
                {
                    throw new InvalidOperationException("RPC handshake: server pubkey invalid length.");
                }

                if (!keyStorage.TryTrust(serverPid, psid, response.Value.PublicKey, combinedSalt))
                {
                    throw new InvalidOperationException("RPC handshake: TryTrust failed for server.");
                }
            }

            var privateName = response.Value.PrivatePipeNames[0];
            // If connecting throws, only the private pipe is disposed here; the outer finally
            // still disposes the public pipe.
            var privateNamed = transport.CreatePrivatePipe(privateName);
            try
            {
                await transport.ConnectPrivatePipe(privateNamed, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                privateNamed.Dispose();
                throw;
            }

            // Shared-key lookup follows connecting, so the private pipe is disposed explicitly if
            // the key is missing. The key is copied out, because the secure buffer is wiped when
            // WithSharedKey returns.
            var shared =
                keyStorage.WithSharedKey(
                    serverPid,
                    static (SecureByteArray sb) => sb.Buffer.ToArray());
            // Null means no shared key exists for this PID, whether or not trust was just
            // recorded.
            if (shared is null)
            {
                privateNamed.Dispose();
                throw new InvalidOperationException("RPC handshake: shared key for server " + serverPid +
                                                     " missing after trust.");
            }

            var metadata = keyStorage.TryGetLogInfo(serverPid);
            // The private pipe is reached from here only through the encrypted stream, which the
            // caller disposes through RpcHandshakeResult.DisposeAsync.
            var encrypted = new AesGcmDuplexStream(privateNamed, shared, false, 1048576);
            return new RpcHandshakeResult(encrypted, serverPid, metadata);
        }
        finally
        {
            // The public pipe carries only the handshake, so it is disposed on success as well as
            // on every exception.
            publicPipe.Dispose();
        }
    }

    /// <summary>
    /// Reads the mirror name the server sends first, creates that pipe locally with the public
    /// pipe's group SID, waits for the server to dial it, and checks the dialer's PID before
    /// writing the ack.
    /// </summary>
    private async Task ServeMirror(PipeClientStream publicPipe, int expectedServerPid, CancellationToken ct)
    {
        var m = await publicReadWrite.Read<PipeMirrorName?>(
                publicPipe,
                PipeStreamConfig.PublicTimeoutRead,
                ct)
            .ConfigureAwait(false);

        // Rejects both a missing message and an empty name.
        if (m is not { Name.Length: > 0 })
        {
            throw new InvalidOperationException("RPC handshake: mirror pipe name missing from server.");
        }

        var psid = transport.GetPublicPipeGroupSid(publicPipe);
        var mirror = transport.CreateMirrorPipe(m.Value.Name, psid);
        try
        {
            await transport.WaitMirrorConnection(mirror, ct).ConfigureAwait(false);
            // A different PID means the public pipe and mirror peers are different processes, so
            // the handshake aborts.
            if (mirror.ForeignProcessId != expectedServerPid)
            {
                throw new InvalidOperationException("RPC handshake: mirror PID mismatch (got " + mirror.ForeignProcessId + ", expected " + expectedServerPid + ").");
            }

            var ack = await publicReadWrite.Write(mirror, "ack", ct).ConfigureAwait(false);
            if (!ack)
            {
                throw new InvalidOperationException("RPC handshake: mirror ack write returned false.");
            }
        }
        finally
        {
            // The mirror only serves this check and is disposed whether it passed or threw.
            mirror.Dispose();
        }
    }
}

/// <summary>Live connection after handshake; <see cref="Stream"/> is the encrypted JSON-RPC surface.</summary>
public sealed class RpcHandshakeResult(
    Stream stream,
    int foreignProcessId,
    ProcessLogInfo foreignProcessInfo) : IAsyncDisposable
{
    /// <summary>Duplex surface after shared-key negotiation (encrypted private pipe).</summary>
    public Stream Stream { get; } = stream;
    /// <summary>Remote process id for trust bookkeeping / logs.</summary>
    public int ForeignProcessId { get; } = foreignProcessId;
    /// <summary>Advisory process metadata captured at negotiation close.</summary>
    public ProcessLogInfo ForeignProcessInfo { get; } = foreignProcessInfo;

    /// <inheritdoc />
    public ValueTask DisposeAsync() =>
        Stream.DisposeAsync();
}
