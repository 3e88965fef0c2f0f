/*
 * Runs the server half of the RPC handshake on an already-connected public pipe and returns either
 * an encrypted private channel or null. The steps run in a fixed order: reject clients with no PID
 * or an untrusted PID, confirm the PID through a mirror pipe the client hosts, read and check the
 * client's salt and public key, record trust in key storage, then answer with a fresh private pipe
 * name, the local public key and a server salt. Key storage is the shared state: TryTrust stores
 * the key material that WithSharedKey later reads back to build the AES-GCM framed stream. Most
 * failures are logged and become a null result rather than an exception.
 */
using System.Collections.Immutable;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using TordaRen.Rpc.Contract.Common.Extensions;
using TordaRen.Rpc.Contract.Constants;
using TordaRen.Rpc.Contract.Encryption;
using TordaRen.Rpc.Contract.Factory.Data;
using TordaRen.Rpc.Contract.Pipes;
using TordaRen.Rpc.Contract.Pipes.ReadWrite;
using TordaRen.Rpc.Crypto;
using TordaRen.Rpc.Handshake.Interfaces;
using Microsoft.Extensions.Logging;

namespace TordaRen.Rpc.Handshake;

/// <summary>
/// Server-side handshake driver for RPC. Mints a random per-session server salt
/// (combined with the client's salt to derive the shared AES-GCM key),
/// generates a per-session private pipe, and runs the PID-mirror exchange to
/// pin the connecting client.
/// </summary>
internal sealed class RpcHandshakeServer : IRpcHandshakeServer
{
    /// <summary>
    /// Per-PID trust state: TryTrust writes it, and WithSharedKey, GetLocalPublicKey and
    /// TryGetLogInfo read it.
    /// </summary>
    private readonly IKeyStorage _keyStorage;
    private readonly IPublicReadWrite _publicReadWrite;
    /// <summary>
    /// SIDs granted read/write on every private pipe, in addition to the client SID confirmed by
    /// the mirror step.
    /// </summary>
    private readonly ImmutableArray<SecurityIdentifier> _allowedSids;
    private readonly ILogger<RpcHandshakeServer> _logger;

    public RpcHandshakeServer(
        IKeyStorage keyStorage,
        IPublicReadWrite publicReadWrite,
        ImmutableArray<SecurityIdentifier> allowedSids,
        ILogger<RpcHandshakeServer> logger)
    {
        _keyStorage = keyStorage;
        _publicReadWrite = publicReadWrite;
        _allowedSids = allowedSids;
        _logger = logger;
    }

    /// <inheritdoc cref="IRpcHandshakeServer" />
    public Task<RpcHandshakeResult?> Accept(PipeServerStream connectedPublicPipe, CancellationToken cancellationToken)
    {
        // Checked outside the async method so a null pipe throws to the caller directly instead of
        // being stored in the returned task.
        ArgumentNullException.ThrowIfNull(connectedPublicPipe);
        return AcceptCore(connectedPublicPipe, cancellationToken);
    }
    
    private async Task<RpcHandshakeResult?> AcceptCore(PipeServerStream publicPipe, CancellationToken ct)
    {
        // Every later check and every key-storage call is keyed by this PID, so a pipe that
        // reports none is rejected at once.
        int? clientPid = publicPipe.ForeignProcessId;
        if (clientPid is null)
        {
            _logger.LogWarning("RPC handshake: client PID unavailable; rejecting.");
            return null;
        }

        // Untrusted PIDs are turned away before anything is written to the pipe.
        if (_keyStorage.IsUntrusted(clientPid.Value))
        {
            _logger.LogWarning("RPC handshake: client {Pid} is in the untrust bag; rejecting.", clientPid.Value);
            return null;
        }

        // The mirror step must pass before the request is read, so key material is only taken from
        // a client whose PID was confirmed over a second pipe. The client's SID is the owning group
        // of that mirror pipe, which the client created; the public pipe is the server's own.
        SecurityIdentifier? clientSid = await VerifyMirrorAsync(publicPipe, clientPid.Value, ct).ConfigureAwait(false);
        if (clientSid is null)
        {
            return null;
        }

        PublicRequest? request;
        try
        {
            // Read failures, including timeout and cancellation, are caught and turned into a null
            // result instead of propagating.
            request = await _publicReadWrite
                .Read<PublicRequest>(publicPipe, PipeStreamConfig.PublicTimeoutRead, ct)
                .ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "RPC handshake: reading PublicRequest failed.");
            return null;
        }

        if (request is null)
        {
            _logger.LogWarning("RPC handshake: empty PublicRequest from client {Pid}.", clientPid.Value);
            return null;
        }

        // The pattern fails for a null salt as well as for any length other than 16 bytes.
        if (request.Salt is not {Length: 16})
        {
            _logger.LogWarning("RPC handshake: invalid salt length from client {Pid}.", clientPid.Value);
            return null;
        }

        // The length is checked before TryTrust, so key storage only receives keys of the
        // configured size.
        if (request.PublicKey.Length != PipeStreamConfig.PublicKeyLength)
        {
            _logger.LogWarning("RPC handshake: invalid pubkey length from client {Pid}.", clientPid.Value);
            return null;
        }

        // A fresh 16-byte salt for each session; it goes into the combined salt passed to TryTrust
        // and is also sent back to the client in the response.
        byte[] serverSalt = RandomNumberGenerator.GetBytes(16);
        byte[] combined = HandshakeSaltCombiner.Combine(request.Salt, serverSalt);

        // TryTrust receives the PID, the SID confirmed by the mirror step, the client key and the
        // combined salt; the shared key read back later is looked up by this same PID.
        if (!_keyStorage.TryTrust(clientPid.Value, clientSid, request.PublicKey, combined))
        {
            _logger.LogWarning("RPC handshake: TryTrust failed for client {Pid}.", clientPid.Value);
            return null;
        }

        // The pipe is created before the response is written, so it already exists when the client
        // learns its name and tries to connect.
        string privateName = GeneratePrivatePipeName();
        // clientSid cannot be null here because the null case returned earlier.
        NamedPipeServerStream privatePipe = CreatePrivatePipe(privateName, clientSid!);

        try
        {
            // The response carries the private pipe name, the local public key and serverSalt, which the
            // client needs to derive the same key.
            PublicResponse response = new(1, [privateName], _keyStorage.GetLocalPublicKey(), serverSalt);
            try
            {
                if (!await _publicReadWrite
                        .Write(publicPipe, response, ct)
                        .ConfigureAwait(false))
                {
                    _logger.LogWarning("RPC handshake: PublicResponse write returned false.");
                    // Each early exit disposes the private pipe itself; on success the pipe stays
                    // open inside the returned framed stream.
                    privatePipe.Dispose();
                    return null;
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "RPC handshake: PublicResponse write failed.");
                privatePipe.Dispose();
                return null;
            }

            try
            {
                // Only the caller's token bounds this wait; no separate timeout applies.
                await privatePipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "RPC handshake: client did not connect to private pipe.");
                privatePipe.Dispose();
                return null;
            }

            // The key is copied out of the secure buffer, which is wiped when WithSharedKey returns.
            // A null here means no shared key is stored for this PID despite TryTrust succeeding;
            // that is treated as an error, not a warning.
            byte[]? aesKey = _keyStorage.WithSharedKey(clientPid.Value, static sb => sb.Buffer.ToArray());
            if (aesKey is null)
            {
                _logger.LogError("RPC handshake: shared key missing after TryTrust for {Pid}.", clientPid.Value);
                privatePipe.Dispose();
                return null;
            }

            // From here the framed stream holds the private pipe, and the caller receives it in
            // the result.
            AesGcmDuplexStream framed = new AesGcmDuplexStream(privatePipe, aesKey);
            return new RpcHandshakeResult(framed, clientPid.Value, _keyStorage.TryGetLogInfo(clientPid.Value));
        }
        catch
        {
            privatePipe.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Checks that the public pipe's client also serves a second pipe. The server sends a random
    /// name, connects to that pipe as a client, requires the same PID on the far end and the exact
    /// reply "ack", then returns the pipe's group SID. Any failure is logged and yields null.
    /// </summary>
    private async Task<SecurityIdentifier?> VerifyMirrorAsync(PipeServerStream publicPipe, int expectedClientPid, CancellationToken ct)
    {
        PipeMirrorName mirrorName = (PipeMirrorName)GenerateMirrorPipeName();
        try
        {
            if (!await _publicReadWrite
                    .Write(publicPipe, mirrorName, ct)
                    .ConfigureAwait(false))
            {
                _logger.LogWarning("RPC handshake: mirror name write returned false.");
                return null;
            }
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "RPC handshake: mirror name write failed.");
            return null;
        }

        // Here the server is the client. The anonymous impersonation level keeps the client's
        // mirror server from impersonating this process.
        NamedPipeClientStream mirrorClient = new(
            ".", mirrorName.Name,
            PipeDirection.InOut,
            PipeOptions.Asynchronous,
            TokenImpersonationLevel.Anonymous);

        try
        {
            using CancellationTokenSource mirrorTimeout
                = new(PipeStreamConfig.ServerMirrorTimeoutConnect);
            using CancellationTokenSource combined
                = CancellationTokenSource.CreateLinkedTokenSource(mirrorTimeout.Token, ct);
            try
            {
                await mirrorClient.ConnectAsync(combined.Token).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "RPC handshake: connecting to mirror pipe failed.");
                return null;
            }

            // Wrapped to reach ForeignProcessId and GetGroupSid; the finally blocks dispose the
            // wrapper and the raw client on every path.
            PipeClientStream mirror = new(mirrorClient);
            try
            {
                // A mismatch means the mirror pipe is served by a different process than the one
                // on the public pipe.
                if (mirror.ForeignProcessId != expectedClientPid)
                {
                    _logger.LogWarning(
                        "RPC handshake: mirror PID mismatch (got {Got}, expected {Expected}).",
                        mirror.ForeignProcessId, expectedClientPid);
                    return null;
                }

                string ack;
                try
                {
                    ack = await _publicReadWrite
                        .Read<string>(mirror, PipeStreamConfig.PublicTimeoutRead, ct)
                        .ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    _logger.LogWarning(e, "RPC handshake: mirror ack read failed.");
                    return null;
                }

                // The comparison is ordinal, so only the exact lowercase string passes.
                if (string.Equals(ack, "ack", StringComparison.Ordinal))
                {
                    return mirror.GetGroupSid();
                }

                _logger.LogWarning("RPC handshake: mirror ack mismatch (got '{Ack}').", ack);
                return null;
            }
            finally
            {
                mirror.Dispose();
            }
        }
        finally
        {
            mirrorClient.Dispose();
        }
    }

    /// <summary>
    /// Allowing a single server instance means no other instance can be created under the same name
    /// while this one exists.
    /// </summary>
    private NamedPipeServerStream CreatePrivatePipe(string name, SecurityIdentifier clientSid)
    {
        PipeSecurity security = new PipeSecurity()
            .WithAllowReadWrite(_allowedSids);
        security.AddAccessRule(new PipeAccessRule(
            clientSid,
            PipeAccessRights.ReadWrite,
            System.Security.AccessControl.AccessControlType.Allow));

        return NamedPipeServerStreamAcl.Create(
            name,
            PipeDirection.InOut,
            maxNumberOfServerInstances: 1,
            transmissionMode: PipeTransmissionMode.Byte,
            options: PipeOptions.Asynchronous,
            inBufferSize: 256,
            outBufferSize: 256,
            pipeSecurity: security);
    }

    /// <summary>
    /// Mirror and private pipe names share one format and one generator.
    /// </summary>
    private static string GenerateMirrorPipeName() => GenerateRandomPipeName();
    private static string GeneratePrivatePipeName() => GenerateRandomPipeName();
    
    /// <summary>
    /// 32 random bytes become a 64-character lowercase hex suffix after the fixed prefix, so names
    /// are hard to predict and unlikely to collide between sessions.
    /// </summary>
    private static string GenerateRandomPipeName()
    {
        Span<byte> buf = stackalloc byte[32];
        RandomNumberGenerator.Fill(buf);
        return $@"TordaRenVPN\v1\{Convert.ToHexStringLower(buf)}";
    }
}
