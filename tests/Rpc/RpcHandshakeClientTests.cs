using System.IO.Pipes;
using System.Security.Principal;
using TordaRen.Rpc.Contract.Common.Data;
using TordaRen.Rpc.Contract.Encryption;
using TordaRen.Rpc.Contract.Pipes;
using TordaRen.Rpc.Contract.Pipes.ReadWrite;
using TordaRen.Rpc.Handshake;
using TordaRen.Rpc.Handshake.Interfaces;
using Xunit;
using PipeStream = TordaRen.Rpc.Contract.Pipes.PipeStream;

namespace TordaRen.Tests.Rpc;

/// <summary>
/// The client handshake's trust rules that run before any Windows-only pipe call (peer PIDs, ACLs, DPAPI).
/// </summary>
public class RpcHandshakeClientTests
{
    private sealed class Transport(int? serverPid) : IRpcHandshakeTransport
    {
        public PipeClientStream CreatePublicPipe(string publicPipeName) => new(new NamedPipeClientStream(".", publicPipeName));
        public Task ConnectPublicPipe(PipeClientStream publicPipe, CancellationToken cancellationToken) => Task.CompletedTask;
        public int? GetPublicPipeForeignProcessId(PipeClientStream publicPipe) => serverPid;
        public SecurityIdentifier? GetPublicPipeGroupSid(PipeClientStream publicPipe) => throw new InvalidOperationException("not reached");
        public NamedPipeClientStream CreatePrivatePipe(string privatePipeName) => throw new InvalidOperationException("not reached");
        public Task ConnectPrivatePipe(NamedPipeClientStream privatePipe, CancellationToken cancellationToken) => throw new InvalidOperationException("not reached");
        public PipeServerStream CreateMirrorPipe(string mirrorPipeName, SecurityIdentifier serverSid) => throw new InvalidOperationException("not reached");
        public Task WaitMirrorConnection(PipeServerStream mirrorPipe, CancellationToken cancellationToken) => throw new InvalidOperationException("not reached");
    }

    private sealed class UntrustingKeyStorage(int untrustedPid) : IKeyStorage
    {
        public ProcessLogInfo LocalProcessInfo => new(1, "TordaRen.App.exe");
        public HashSet<byte[]> TrustedCertHashes => [];
        public byte[] GetLocalPublicKey() => new byte[64];
        public bool TryUntrustOrContinue(int foreignProcessId) => foreignProcessId != untrustedPid;
        public bool TryTrust(int foreignProcessId, SecurityIdentifier? foreignOwnerGroup, byte[] foreignPublicKey, byte[] salt) => false;
        public ProcessLogInfo? TryGetLogInfo(int foreignProcessId) => null;
        public T WithSharedKey<T>(int foreignProcessId, Func<SecureByteArray, T> useKey) => default!;
        public bool IsTrusted(int foreignProcessId) => false;
        public bool IsUntrusted(int foreignProcessId) => foreignProcessId == untrustedPid;
    }

    private sealed class RecordingReadWrite : IPublicReadWrite
    {
        public int Calls { get; private set; }
        public Task<T?> Read<T>(PipeStream stream, TimeSpan timeout, CancellationToken cancellationToken) { Calls++; return Task.FromResult<T?>(default); }
        public Task<bool> Write<T>(PipeStream stream, T message, CancellationToken cancellationToken) { Calls++; return Task.FromResult(false); }
    }

    [Theory]
    [InlineData(7)]
    [InlineData(null)]
    public async Task A_server_in_the_untrust_bag_or_without_a_known_pid_is_refused_before_any_exchange(int? serverPid)
    {
        var readWrite = new RecordingReadWrite();
        var client = new RpcHandshakeClient(new UntrustingKeyStorage(untrustedPid: 7), readWrite, new Transport(serverPid));

        await Assert.ThrowsAsync<InvalidOperationException>(() => client.Connect("TordaRenVPN\\v1\\test", CancellationToken.None));
        Assert.Equal(0, readWrite.Calls);
    }
}
