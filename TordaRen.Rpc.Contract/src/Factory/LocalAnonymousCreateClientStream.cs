/*
 * Creates an asynchronous, two-way client for a named pipe on the local machine and wraps it in
 * PipeClientStream.
 */
using TordaRen.Rpc.Contract.Pipes;

using System.IO.Pipes;
using System.Security.Principal;

namespace TordaRen.Rpc.Contract.Factory;

internal class LocalAnonymousCreateClientStream : ICreateClientStream
{
    public PipeClientStream Create(string name)
    {
        // The pipe is not connected yet, and the Anonymous level stops the server from
        // impersonating the client.
        var remote = new NamedPipeClientStream(
            ".",
            name,
            PipeDirection.InOut,
            PipeOptions.Asynchronous,
            TokenImpersonationLevel.Anonymous);
        return new PipeClientStream(remote);
    }
}
