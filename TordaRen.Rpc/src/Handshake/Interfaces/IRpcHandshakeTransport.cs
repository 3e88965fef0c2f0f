using System.IO.Pipes;
using System.Security.Principal;
using TordaRen.Rpc.Contract.Pipes;

namespace TordaRen.Rpc.Handshake.Interfaces;

/// <summary>
/// The pipe operations of the client handshake.
/// </summary>
public interface IRpcHandshakeTransport
{
    PipeClientStream CreatePublicPipe(string publicPipeName);
    Task ConnectPublicPipe(PipeClientStream publicPipe, CancellationToken cancellationToken);
    int? GetPublicPipeForeignProcessId(PipeClientStream publicPipe);
    SecurityIdentifier? GetPublicPipeGroupSid(PipeClientStream publicPipe);
    NamedPipeClientStream CreatePrivatePipe(string privatePipeName);
    Task ConnectPrivatePipe(NamedPipeClientStream privatePipe, CancellationToken cancellationToken);
    PipeServerStream CreateMirrorPipe(string mirrorPipeName, SecurityIdentifier serverSid);
    Task WaitMirrorConnection(PipeServerStream mirrorPipe, CancellationToken cancellationToken);
}
