/*
 * Runs the server side of a pipe handshake. It waits for a client on a public pipe, identifies the
 * client by process id and rejects known-untrusted ids. It then proves the client by a mirror
 * step: it sends a new pipe name, connects back to that name as a client, checks that the same
 * process answers with "ack", and takes the client's group SID. Next it reads the client's
 * request, settles the key exchange through the key storage and replies with two private pipe
 * names and the local public key. Finally it waits on each private pipe and returns the ones that
 * connected. Every failure is returned as a ConnectErrorInfo value rather than thrown.
 */
using System.Security.Principal;
using TordaRen.ProcessCommunication.Common.Extensions;
using TordaRen.Rpc.Contract.Common;
using TordaRen.Rpc.Contract.Constants;
using TordaRen.Rpc.Contract.Encryption;
using TordaRen.Rpc.Contract.Extensions;
using TordaRen.Rpc.Contract.Pipes;
using TordaRen.Rpc.Contract.Pipes.ReadWrite;

namespace TordaRen.Rpc.Contract.Factory;

/// <summary>
/// Takes four collaborators: key storage for trust decisions, a reader/writer for public-pipe
/// messages, a name source for the mirror and private pipes, and a factory for server streams.
/// </summary>
internal class ServerPipeConnect(
    IKeyStorage keyStorage,
    IPublicReadWrite publicReadWrite,
    IGetName getName,
    ICreateServerStream serverCreate)
    : IPipeConnect
{
    private readonly IKeyStorage _keyStorage = keyStorage;
    private readonly IPublicReadWrite _publicReadWrite = publicReadWrite;
    private readonly IGetName _getName = getName;
    private readonly ICreateServerStream _serverCreate = serverCreate;

    public async Task<Result<PipeStreamConnected[], ConnectErrorInfo>> TryConnect(PipePublicName name,
        CancellationToken token)
    {
        // An early cancellation returns before any public pipe is created.
        if (token.IsCancellationRequested)
        {
            return new ConnectErrorInfo(
                ConnectError.PublicConnectCancelled,
                null,
                $"Connect to a public pipe cancelled before starting.");
        }

        using PipeServerStream streamPublic = _serverCreate.CreatePublic(name.BaseName);
        // A successful wait maps to None. A failure maps to a cancelled or a failed error
        // depending on IsCancelled.
        ConnectErrorInfo connectErrorInfo = (await streamPublic
            .TryWaitForConnection(token)
            .ConfigureAwait(false))
            .UnwrapAs(
                _ => ConnectErrorInfo.None,
                ex => ex.IsCancelled
                    ? new ConnectErrorInfo(
                        ConnectError.PublicConnectCancelled,
                        null,
                        $"Client connect cancelled.",
                        ex)
                    : new ConnectErrorInfo(
                        ConnectError.PublicConnectError,
                        null,
                        $"Client connect failed.",
                        ex));
        if (!connectErrorInfo.IsNone)
        {
            return connectErrorInfo;
        }

        // Without the peer's process id the client cannot be checked against the key storage, so
        // the connection is refused.
        if (streamPublic.ForeignProcessId is not { } clientProcessIdMaybe)
        {
            return new ConnectErrorInfo(
                ConnectError.ConnectionUnknown,
                null,
                $"Connection unknown (Client PID 'unknown').");
        }

        int clientProcessId = clientProcessIdMaybe;
        // A process id already marked untrusted is refused before any message is exchanged.
        if (_keyStorage.IsUntrusted(clientProcessId))
        {
            return new ConnectErrorInfo(
                ConnectError.NotTrusted,
                _keyStorage.TryGetLogInfo(clientProcessId),
                $"Not trusted for some time.");
        }

        SecurityIdentifier? foreignOwnerGroup = null;
        // The SID is captured through the closure because UnwrapAsAsync yields a single
        // ConnectErrorInfo. An error result passes through unchanged.
        ConnectErrorInfo trust = await TestMirrorConnection(streamPublic, clientProcessId, token)
            .UnwrapAsAsync(
                sid =>
                {
                    foreignOwnerGroup = sid;
                    return ConnectErrorInfo.None;
                },
                i => i);

        if (!trust.IsNone || foreignOwnerGroup is null)
        {
            return trust;
        }

        // A false result from TryUntrustOrContinue ends the handshake as WasUntrusted, after the
        // mirror step has succeeded.
        if (!_keyStorage.TryUntrustOrContinue(clientProcessId))
        {
            return new ConnectErrorInfo(
                ConnectError.WasUntrusted,
                _keyStorage.TryGetLogInfo(clientProcessId),
                $"Unexpected communicating party.");
        }

        // The public stream is disposed by the using declaration once the private handshake
        // returns.
        return await ServerConnectPrivate(streamPublic, clientProcessId, foreignOwnerGroup!,
            token).ConfigureAwait(false);
    }

    private async Task<Result<PipeStreamConnected[], ConnectErrorInfo>> ServerConnectPrivate(
        PipeServerStream streamPublic,
        int clientProcessId,
        SecurityIdentifier foreignOwnerGroup,
        CancellationToken stoppingToken)
    {
        // The log info may be null. It is attached to every error this method returns.
        var info = _keyStorage.TryGetLogInfo(clientProcessId);
        PublicRequest? request = null;
        ConnectErrorInfo errorRead = (await _publicReadWrite.TryRead<PublicRequest>(
                streamPublic,
                PipeStreamConfig.PublicTimeoutRead,
                _ => { },
                stoppingToken)
            .ConfigureAwait(false))
            .UnwrapAs(
                r =>
                {
                    request = r;
                    return ConnectErrorInfo.None;
                },
                ex => ex.IsCancelled
                    ? new ConnectErrorInfo(
                        ConnectError.PublicReadCancelled,
                        info,
                        $"Public pipe read cancelled.",
                        ex)
                    : new ConnectErrorInfo(
                        ConnectError.PublicReadError,
                        info,
                        $"Public pipe read failed.",
                        ex));

        if (!errorRead.IsNone || request is null)
        {
            return errorRead;
        }

        ConnectErrorInfo? errorPK = null;
        // The fallback lambda stores the error and yields null, so a null key here signals that
        // GetLocalPublicKey failed.
        byte[]? publicKey = GetLocalPublicKey(clientProcessId, foreignOwnerGroup, request).Unwrap(
            e =>
            {
                errorPK = e;
                return null;
            });

        if (publicKey is null)
        {
            return errorPK!.Value;
        }

        // Enumerable.Range(1, 2) only sets the count, so the response always carries two fresh
        // private pipe names and an empty salt.
        var response = new PublicResponse(
            Version: 1,
            PrivatePipeNames: Enumerable.Range(1, 2)
                .Select(_ => _getName.GetNextName())
                .ToArray(),
            PublicKey: publicKey,
            Salt: []);

        // The private server streams are created before the response is written, so they already
        // exist when the client reads the names.
        PipeServerStream[] streamsPrivate = response.PrivatePipeNames.SelectAs(_serverCreate.CreatePrivate);

        ConnectErrorInfo errorWrite = (await _publicReadWrite
            .TryWrite(
                streamPublic,
                response,
                _ => { },
                stoppingToken)
            .ConfigureAwait(false))
            .UnwrapAs(
                _ => ConnectErrorInfo.None,
                ex => ex.IsCancelled
                    ? new ConnectErrorInfo(
                        ConnectError.PublicWriteCancelled,
                        info,
                        $"Write back to a public pipe cancelled.",
                        ex)
                    : new ConnectErrorInfo(
                        ConnectError.PublicWriteError,
                        info,
                        $"Write back to a public pipe failed.",
                        ex));
        if (!errorWrite.IsNone)
        {
            // None of the private streams will be returned after a failed write, so all of them
            // are disposed here.
            foreach (PipeServerStream stream in streamsPrivate)
            {
                stream.Dispose();
            }

            return errorWrite;
        }

        var lastError = ConnectErrorInfo.None;
        List<PipeStreamConnected> pipesConnected = new(streamsPrivate.Length);
        // The private pipes are awaited one after another. A failure on one does not stop the
        // others, and lastError keeps only the most recent failure.
        foreach (PipeServerStream streamPrivate in streamsPrivate)
        {
            //Lifetime declared here
            PipeServerStream s = streamPrivate;

            ConnectErrorInfo errorConnect = (await streamPrivate.TryWaitForConnection(stoppingToken)
                .ConfigureAwait(false))
                .UnwrapAs(
                    _ => ConnectErrorInfo.None,
                    ex =>
                    {
                        // A stream that failed to connect is disposed inside the error mapping
                        // because it is never added to the result.
                        s.Dispose();
                        return ex.IsCancelled
                            ? new ConnectErrorInfo(
                                ConnectError.PrivateConnectCancelled,
                                info,
                                $"Private connection attempt cancelled.",
                                ex)
                            : new ConnectErrorInfo(
                                ConnectError.PrivateConnectError,
                                info,
                                $"Private connection attempt failed.",
                                ex);
                    });

            if (!errorConnect.IsNone)
            {
                lastError = errorConnect;
                continue;
            }

            PipeStream connected = streamPrivate;
            pipesConnected.Add(new PipeStreamConnected(in connected, in info));
        }

        // Only when every private pipe failed is an error returned. If the first pipe fails and
        // the second connects, the result is a one-element array.
        if (pipesConnected.Count == 0)
        {
            return lastError;
        }

        var i = 0;
        // Copies the list into an array of exactly the connected count.
        var pipesConnectedArr = new PipeStreamConnected[pipesConnected.Count];
        foreach (PipeStreamConnected unpacked in pipesConnected)
        {
            pipesConnectedArr[i] = unpacked;
            ++i;
        }

        return pipesConnectedArr;
    }

    private async Task<Result<SecurityIdentifier, ConnectErrorInfo>> TestMirrorConnection(
        PipeServerStream streamPublic,
        int clientProcessId,
        CancellationToken stoppingToken)
    {
        var info = _keyStorage.TryGetLogInfo(clientProcessId);

        // The mirror pipe name comes from the same name source as the private pipes, cast to
        // PipeMirrorName.
        var nameMirror = (PipeMirrorName)_getName.GetNextName();

        // The mirror name is sent over the public pipe, and the client is expected to serve a pipe
        // under that name.
        ConnectErrorInfo errorWriteMirror = await _publicReadWrite
            .TryWrite(
                streamPublic,
                nameMirror,
                _ => { },
                stoppingToken)
            .UnwrapAsAsync(
                _ => ConnectErrorInfo.None,
                ex => ex.IsCancelled
                    ? new ConnectErrorInfo(
                        ConnectError.PublicWriteCancelled,
                        info,
                        $"Write mirror to a public pipe cancelled.",
                        ex)
                    : new ConnectErrorInfo(
                        ConnectError.PublicWriteError,
                        info,
                        $"Write mirror to a public pipe failed.",
                        ex));
        if (!errorWriteMirror.IsNone)
        {
            return errorWriteMirror;
        }

        // Here the server acts as a client on the local machine (".") with anonymous
        // impersonation.
        using var streamMirror = new PipeClientStream(
            new System.IO.Pipes.NamedPipeClientStream(
                serverName: ".",
                pipeName: (string)nameMirror,
                direction: System.IO.Pipes.PipeDirection.InOut,
                options: System.IO.Pipes.PipeOptions.Asynchronous,
                impersonationLevel: TokenImpersonationLevel.Anonymous));

        // The connect timeout applies only to the mirror connect. The ack read below uses the
        // caller's token with PublicTimeoutRead.
        using var timeoutSource = new CancellationTokenSource(PipeStreamConfig.ServerMirrorTimeoutConnect);
        //Combine with external token and use as 'source' of cancel event
        using CancellationTokenSource stopOrTimeoutSource =
            CancellationTokenSource.CreateLinkedTokenSource(timeoutSource.Token, stoppingToken);

        ConnectErrorInfo errorConnectMirror = await streamMirror
            .TryConnect(stopOrTimeoutSource.Token)
            .UnwrapAsAsync(
                _ => ConnectErrorInfo.None,
                ex => ex.IsCancelled
                    ? new ConnectErrorInfo(
                        ConnectError.MirrorConnectCancelled,
                        info,
                        $"Connect mirror cancelled.",
                        ex)
                    : new ConnectErrorInfo(
                        ConnectError.MirrorConnectError,
                        info,
                        $"Connect mirror failed.",
                        ex));

        if (!errorConnectMirror.IsNone)
        {
            return errorConnectMirror;
        }

        // The process on the mirror pipe must be the same one seen on the public pipe. For
        // example, public id 4120 with mirror id 5300 fails, and so does an unknown mirror id.
        if (streamMirror.ForeignProcessId is not { } clientProcessIdConnected ||
            clientProcessIdConnected != clientProcessId)
        {
            return new ConnectErrorInfo(
                ConnectError.MirrorConnectError,
                info,
                $"Mismatched mirror connection. Expecting connection from the same source.");
        }

        // Only the exact string "ack" is accepted, because == on strings is case-sensitive.
        ConnectErrorInfo errorRead = await _publicReadWrite
            .TryRead<string>(
                streamMirror,
                PipeStreamConfig.PublicTimeoutRead,
                _ => { },
                stoppingToken)
            .UnwrapAsAsync(
                ack => ack == "ack"
                    ? ConnectErrorInfo.None
                    : new ConnectErrorInfo(
                        ConnectError.MirrorConnectError,
                        info,
                        $"Mirror ack mismatch."),
                ex => ex.IsCancelled
                    ? new ConnectErrorInfo(
                        ConnectError.MirrorConnectCancelled,
                        info,
                        $"Mirror ack read cancelled.",
                        ex)
                    : new ConnectErrorInfo(
                        ConnectError.MirrorConnectError,
                        info,
                        $"Mirror ack read failed.",
                        ex));

        // On success the result is the group SID taken from the mirror stream through GetGroupSid.
        return errorRead.IsNone
            ? streamMirror.GetGroupSid()
            : errorRead;
    }

    private Result<byte[], ConnectErrorInfo> GetLocalPublicKey(
        int clientProcessId,
        SecurityIdentifier foreignOwnerGroup,
        PublicRequest request)
    {
        // A process that is already trusted skips the key check and receives the local key
        // directly.
        if (_keyStorage.IsTrusted(clientProcessId))
        {
            return _keyStorage.GetLocalPublicKey();
        }

        ProcessLogInfo? info = _keyStorage.TryGetLogInfo(clientProcessId);

        // An untrusted client must send a key of exactly PublicKeyLength bytes. An empty key, of
        // length 0, is always refused.
        if (request.PublicKey.Length != PipeStreamConfig.PublicKeyLength)
        {
            return new ConnectErrorInfo(
                ConnectError.SuppliedPublicKeyIsInvalid,
                info,
                $"Public key was not supplied while still untrusted.");
        }

        // TryTrust records the client's id, group SID, key and salt. The local key is returned
        // only if this trust is accepted.
        if (_keyStorage.TryTrust(clientProcessId, foreignOwnerGroup, request.PublicKey, request.Salt))
        {
            return _keyStorage.GetLocalPublicKey();
        }

        // Any other outcome leaves the client untrusted, and the handshake fails.
        return new ConnectErrorInfo(
            ConnectError.TrustCouldNotBeEstablished,
            info,
            $"Not trusted.");
    }
}
