/*
 * Gives the client side of the handshake its pipe operations through IRpcHandshakeTransport. It
 * opens and connects the public and private client pipes with anonymous impersonation, reads the
 * public pipe's PID and group SID, and hosts the mirror pipe that the server connects back to. The
 * server sends the mirror name and waits for the mirror check before it sends the private pipe
 * name. So the mirror pipe must be created and waiting before the private pipe can be opened.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using TordaRen.Rpc.Contract.Common.Extensions;
using TordaRen.Rpc.Contract.Pipes;
using TordaRen.Rpc.Handshake.Interfaces;

namespace TordaRen.Rpc.Handshake;

/// <summary>
/// The class holds no state, which lets the container register it as a single shared instance. The
/// mirror pipe it creates admits one instance and grants access only to the server SID it is given.
/// </summary>
internal sealed class RpcHandshakeTransport : IRpcHandshakeTransport
{
    /// <inheritdoc cref="IRpcHandshakeTransport.CreatePublicPipe"/>
    public PipeClientStream CreatePublicPipe(string publicPipeName)
        => new(new NamedPipeClientStream(".", publicPipeName,
            PipeDirection.InOut, PipeOptions.Asynchronous,
            TokenImpersonationLevel.Anonymous));

    /// <inheritdoc cref="IRpcHandshakeTransport.ConnectPublicPipe"/>
    public Task ConnectPublicPipe(PipeClientStream publicPipe, CancellationToken cancellationToken)
        => publicPipe.Connect(cancellationToken);

    /// <inheritdoc cref="IRpcHandshakeTransport.GetPublicPipeForeignProcessId"/>
    public int? GetPublicPipeForeignProcessId(PipeClientStream publicPipe)
        => publicPipe.ForeignProcessId;

    /// <inheritdoc cref="IRpcHandshakeTransport.GetPublicPipeGroupSid"/>
    public SecurityIdentifier? GetPublicPipeGroupSid(PipeClientStream publicPipe)
        => publicPipe.GetGroupSid();

    /// <inheritdoc cref="IRpcHandshakeTransport.CreatePrivatePipe"/>
    public NamedPipeClientStream CreatePrivatePipe(string privatePipeName)
        => new NamedPipeClientStream(".", privatePipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous,
            TokenImpersonationLevel.Anonymous);

    /// <inheritdoc cref="IRpcHandshakeTransport.ConnectPrivatePipe"/>
    public Task ConnectPrivatePipe(NamedPipeClientStream privatePipe, CancellationToken cancellationToken)
        => privatePipe.ConnectAsync(cancellationToken);
    
    /// <inheritdoc cref="IRpcHandshakeTransport.CreateMirrorPipe"/>
    public PipeServerStream CreateMirrorPipe(string mirrorPipeName, SecurityIdentifier serverSid)
        => new PipeServerStream(NamedPipeServerStreamAcl.Create(
            mirrorPipeName,
            PipeDirection.InOut,
            maxNumberOfServerInstances: 1,
            transmissionMode: PipeTransmissionMode.Byte,
            options: PipeOptions.Asynchronous,
            inBufferSize: 256,
            outBufferSize: 256,
            pipeSecurity: new PipeSecurity()
                .WithAllowReadWrite(ImmutableCollectionsMarshal.AsImmutableArray([serverSid]))));

    /// <inheritdoc cref="IRpcHandshakeTransport.WaitMirrorConnection"/>
    public Task WaitMirrorConnection(PipeServerStream mirrorPipe, CancellationToken cancellationToken)
        => mirrorPipe.WaitForConnectionAsync(cancellationToken);
}
