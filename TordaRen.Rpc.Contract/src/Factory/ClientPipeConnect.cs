/*
 * Client side of a pipe handshake: it connects to a named public pipe, checks the server process
 * against key storage, and makes the server connect back to a mirror pipe it hosts. It then
 * exchanges public keys and opens the private pipes the server names. TryConnect fixes the order:
 * public connect, untrusted check, mirror test, TryUntrustOrContinue, then ClientConnectPrivate.
 * Each failure is turned into a ConnectErrorInfo carrying an error code, the key storage's log
 * info for that process and the underlying exception. The public stream is disposed when
 * TryConnect returns, so only the connected private streams reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using TordaRen.ProcessCommunication.Common.Extensions;
using TordaRen.Rpc.Contract.Common;
using TordaRen.Rpc.Contract.Constants;
using TordaRen.Rpc.Contract.Encryption;
using TordaRen.Rpc.Contract.Extensions;
using TordaRen.Rpc.Contract.Pipes;
using TordaRen.Rpc.Contract.Pipes.ReadWrite;

namespace TordaRen.Rpc.Contract.Factory;

public sealed class ClientPipeConnect : IPipeConnect
{
    private readonly IKeyStorage _keyStorage;
    private readonly IPublicReadWrite _publicReadWrite;
    private readonly ICreateClientStream _createClient;

    public ClientPipeConnect(IKeyStorage keyStorage, IPublicReadWrite publicReadWrite, ICreateClientStream createClient)
    {
        _keyStorage = keyStorage;
        _publicReadWrite = publicReadWrite;
        _createClient = createClient;
    }

    /// <summary>
    /// Returns either the connected private streams or the error that stopped the attempt. The
    /// caller's token can cancel every step, and the public connect also has its own timeout.
    /// </summary>
    public async Task<Result<PipeStreamConnected[], ConnectErrorInfo>> TryConnect(PipePublicName name, CancellationToken token)
    {
        // PublicPipes connect

        // Connect to public client
        using var streamPublic = _createClient.Create(name.BaseName);

        // Linking the two sources lets the public connect stop on either the
        // ClientPublicTimeoutConnect timer or the caller's token. Later steps receive only the
        // caller's token.
        using var timeoutSource = new CancellationTokenSource(PipeStreamConfig.ClientPublicTimeoutConnect);
        using var stopOrTimeoutSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutSource.Token, token);

        var result = await streamPublic.TryConnect(stopOrTimeoutSource.Token).ConfigureAwait(false);
        // A cancelled connect, whether by timeout or by the caller, maps to
        // PublicConnectCancelled, and any other failure maps to PublicConnectError. A success maps
        // to None, so execution goes on.
        if (result.UnwrapAs(_ => ConnectErrorInfo.None, ex => ex.IsCancelled ? new(ConnectError.PublicConnectCancelled, null, "Connect to a public pipe cancelled.", ex) : new(ConnectError.PublicConnectError, null, "Connect to a public pipe failed.", ex)) is { IsNone:false } noConnectToPublicError)
        {
            return noConnectToPublicError;
        }
        
        // Check server

        if (streamPublic.ForeignProcessId is not { } serverProcessIdMaybe)
        {
            // Without the server's process id nothing can be checked in key storage, so the
            // attempt ends here.
            return new ConnectErrorInfo(ConnectError.ConnectionUnknown, null, "Connection unknown (Server PID 'unknown').");
        }

        var serverProcessId = serverProcessIdMaybe;
        // A process already marked untrusted is refused before anything is read from it.
        if (_keyStorage.IsUntrusted(serverProcessId))
        {
            return new ConnectErrorInfo(ConnectError.NotTrusted, _keyStorage.TryGetLogInfo(serverProcessId), "Not trusted for some time.");
        }
        
        // Test mirror connection
        
        if (await TestMirrorConnection(streamPublic, serverProcessId, token).UnwrapAsAsync(
                _ => ConnectErrorInfo.None,
                i => i) is { IsNone: false } noConnectToMirrorError)
        {
            return noConnectToMirrorError;
        }
        
        // Connect to private name
        return _keyStorage.TryUntrustOrContinue(serverProcessId)
            ? await ClientConnectPrivate(streamPublic, serverProcessId, token).ConfigureAwait(false)
            : new ConnectErrorInfo(ConnectError.WasUntrusted, _keyStorage.TryGetLogInfo(serverProcessId), "Unexpected communicating party.");
    }
    
    /// <summary>
    /// Reads a pipe name from the server over the public pipe and hosts a one-instance server pipe
    /// under that name. The server must connect to it from the process id seen on the public pipe,
    /// and then an ack is written. Returns true or the first error met.
    /// </summary>
    private async Task<Result<bool, ConnectErrorInfo>> TestMirrorConnection(PipeClientStream streamPublic, int serverProcessId, CancellationToken stoppingToken)
    {
        var info = _keyStorage.TryGetLogInfo(serverProcessId);

        PipeMirrorName? nameMirrorMaybe = null;
        var noName = await _publicReadWrite.TryRead<PipeMirrorName>(streamPublic, PipeStreamConfig.PublicTimeoutRead, _ => { }, stoppingToken)
                .UnwrapAsAsync(
                    n =>
                    {
                        nameMirrorMaybe = n;
                        return ConnectErrorInfo.None;
                    }, ex =>
                        ex.IsCancelled ? new(ConnectError.PublicReadCancelled, info, "Public pipe mirror read cancelled.", ex) : new(ConnectError.PublicReadError, info, "Public pipe mirror read failed.", ex));
        // Both checks are needed. On a read error nameMirrorMaybe stays null, and on success
        // noName is None.
        if (nameMirrorMaybe is not {} name || noName.IsNone == false)
        {
            return noName;
        }

        // A name whose Name is null is treated as a failed read, not used to create a pipe.
        if (name.Name == null)
        {
            return new ConnectErrorInfo(ConnectError.PublicReadError, info, "Public pipe mirror read failed. Empty.");
        }

        // One instance with 256-byte buffers, with read/write access granted to the group SID
        // taken from the public stream.
        using var streamMirror = new PipeServerStream(NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 256, 256,
            new PipeSecurity().WithAllowReadWrite(streamPublic.GetGroupSid())));

        var noMirrorStart = await streamMirror.TryWaitForConnection(stoppingToken).UnwrapAsAsync(_ => ConnectErrorInfo.None, ex => ex.IsCancelled ? new(ConnectError.MirrorConnectCancelled, info, "Connect mirror cancelled.", ex) : new ConnectErrorInfo(ConnectError.MirrorConnectError, info, "Connect mirror failed.", ex));
        if (noMirrorStart.IsNone == false)
        {
            return noMirrorStart;
        }

        // Only the same server process may connect to the mirror. A missing id or any other
        // process fails the test.
        if (streamMirror.ForeignProcessId is not {} pid || pid != serverProcessId)
        {
            return new ConnectErrorInfo(ConnectError.MirrorConnectError, info, "Mismatched mirror connection. Expecting connection from the same source.");    
        }
        
        // Only the success of writing "ack" is checked here, and it completes the mirror test.
        return await _publicReadWrite.TryWrite(streamMirror, "ack", _ => { },  stoppingToken)
            .UnwrapAsAsync<bool, PipeOperationException, Result<bool, ConnectErrorInfo>>(
                _ => true,
                ex => ex.IsCancelled ? new ConnectErrorInfo(ConnectError.MirrorConnectCancelled, info, "Mirror ack write cancelled.", ex) : new ConnectErrorInfo(ConnectError.MirrorConnectError, info, "Mirror ack write failed.", ex));
    }
    
    /// <summary>
    /// Sends the local public key and waits for the pipe to drain. It then reads the server's key
    /// and private pipe names, stores trust for a server not yet trusted, and connects each private
    /// pipe.
    /// </summary>
    private async Task<Result<PipeStreamConnected[], ConnectErrorInfo>> ClientConnectPrivate(PipeClientStream streamPublic, int serverProcessId, CancellationToken stoppingToken)
    {
        var info = _keyStorage.TryGetLogInfo(serverProcessId);
       
        // A trusted server already has stored trust, so an empty key is sent and the server's key
        // is not saved again.
        var isTrusted = _keyStorage.IsTrusted(serverProcessId);
        var publicKey = GetLocalPublicKey(isTrusted);

        // Send request
        
        var noWrite = (await _publicReadWrite.TryWrite(streamPublic, new PublicRequest(publicKey, []), _ => { }, stoppingToken)
                .ConfigureAwait(false))
            .UnwrapAs(
                _ => ConnectErrorInfo.None,
                ex => ex.IsCancelled ? new ConnectErrorInfo(ConnectError.PublicWriteCancelled, info, "Write to a public pipe cancelled.", ex) : new ConnectErrorInfo(ConnectError.PublicWriteError, info, "Write to a public pipe failed.", ex));
        if (noWrite.IsNone == false)
        {
            return noWrite;
        }

        // Drain is awaited after the request write and before the response read.
        var noWaitForDrain = streamPublic.TryWaitForPipeDrain(_ => { })
            .UnwrapAs(
                _ => ConnectErrorInfo.None,
                ex => new ConnectErrorInfo(ConnectError.PublicWaitForDrainError, info, "WaitForPipeDrain() failed.", ex));
        if (noWaitForDrain.IsNone == false)
        {
            return noWaitForDrain;
        }

        // Read response
        
        PublicResponse? responseMaybe = null;
        var err = (await _publicReadWrite.TryRead<PublicResponse>(streamPublic, PipeStreamConfig.PublicTimeoutRead, _ => { }, stoppingToken)
            .ConfigureAwait(false)).UnwrapAs(
                r =>
                {
                    responseMaybe = r;
                    return ConnectErrorInfo.None;
                },
                ex => ex.IsCancelled ? new ConnectErrorInfo(ConnectError.PublicReadCancelled, info, "Public pipe read cancelled.", ex) : new ConnectErrorInfo(ConnectError.PublicReadError, info, "Public pipe read failed.", ex));
        // Either a read error or a missing response stops the connection here.
        if (err.IsNone == false || responseMaybe is not {} response)
        {
            return err;
        }
        
        if (response.PrivatePipeNames is not { Length: > 0 } ||
            string.IsNullOrEmpty(response.PrivatePipeNames[0]))
        {
            // Timeout on server
            // Or connect cancelled
            return new ConnectErrorInfo(ConnectError.PrivateConnectCancelled, info, "Public response is empty. Possibly connect cancelled or timed out on the other side.");
        }

        // Save key?
        if (isTrusted == false)
        {
            // The server key must be exactly PublicKeyLength bytes. Any other length is refused before trust is
            // stored.
            if (response.PublicKey.Length != PipeStreamConfig.PublicKeyLength)
            {
                return new ConnectErrorInfo(ConnectError.SuppliedPublicKeyIsInvalid, info, "Public key supplied is invalid or already trusted.");
            }
            
            // TryTrust receives the server's process id, the public stream's group SID and the
            // server's key. If it refuses, no private pipe is opened.
            if (_keyStorage.TryTrust(serverProcessId, streamPublic.GetGroupSid(), response.PublicKey, []) == false)
            {
                return new ConnectErrorInfo(ConnectError.TrustCouldNotBeEstablished, info, "Not trusted.");
            }
        }
        
        PipeStreamConnected[] pipesConnected;
        {
            // Creates one client stream for each name the server returned.
            var streamsPrivate = response.PrivatePipeNames.SelectAs(_createClient.Create);
            
            var lastError = ConnectErrorInfo.None;

            List<PipeStreamConnected> pipesConnectedInternal = new(streamsPrivate.Length);
            foreach (var streamPrivate in streamsPrivate)
            {
                // A private pipe that fails to connect is disposed and skipped, and the remaining
                // names are still tried. The result can therefore hold fewer streams than names.
                var isOk = (await streamPrivate.TryConnect(stoppingToken).ConfigureAwait(false))
                    .UnwrapAs(
                        _ => ConnectErrorInfo.None,
                        ex =>
                        {
                            streamPrivate.Dispose();
                            return ex.IsCancelled
                                ? new ConnectErrorInfo(ConnectError.PrivateConnectCancelled, info,
                                    "Private connection cancelled.", ex)
                                : new ConnectErrorInfo(ConnectError.PrivateConnectError, info, "Private connection failed.", ex);
                        });

                if (isOk.IsNone == false)
                {
                    lastError = isOk;
                    continue;
                }

                pipesConnectedInternal.Add(new PipeStreamConnected(streamPrivate, info));
            }

            // An error is returned only when every private connect failed, and it is the last
            // error seen. For example, three names with two failures still succeed with one
            // stream.
            if (pipesConnectedInternal.Count == 0)
            {
                return lastError;
            }
            
            // Copies the connected streams into the result array in the order they connected.
            var iNew = 0;
            pipesConnected = new PipeStreamConnected[pipesConnectedInternal.Count];
            foreach (var item in pipesConnectedInternal)
            {
                pipesConnected[iNew] = item;
                ++iNew;
            }
        }
        
        return pipesConnected;
    }
    
    /// <summary>
    /// An empty array stands for "no key sent" when the server is already trusted. Otherwise the
    /// stored local key is returned.
    /// </summary>
    private byte[] GetLocalPublicKey(bool isTrusted)
    {
        if (isTrusted)
        {
            return [];
        }

        return _keyStorage.GetLocalPublicKey();
    }
}
