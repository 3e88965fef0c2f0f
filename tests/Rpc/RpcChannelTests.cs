using System.Collections.Immutable;
using System.Security.Cryptography;
using Autofac;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Nerdbank.Streams;
using StreamJsonRpc;
using TordaRen.Core.Interfaces.Resiliency;
using TordaRen.Rpc.Contract.Entities.Connection;
using TordaRen.Rpc.Contract.Enums;
using TordaRen.Rpc.Contracts;
using TordaRen.Rpc.Crypto;
using TordaRen.Rpc.Extensions;
using TordaRen.Rpc.Handshake;
using TordaRen.Rpc.Handshake.Interfaces;
using Xunit;

namespace TordaRen.Tests.Rpc;

public class RpcChannelTests
{
    /// <summary>
    /// Stands in for the pipe handshake (named-pipe ACLs, peer PIDs and DPAPI are Windows-only): each connect
    /// hands the server a fresh duplex pair wrapped in AES-GCM with a shared key, as the handshake does.
    /// </summary>
    private sealed class InMemoryHandshake(Func<Stream, Task> serve) : IRpcHandshakeClient
    {
        public int Connects { get; private set; }

        public async Task<RpcHandshakeResult> Connect(string publicPipeName, CancellationToken cancellationToken)
        {
            Connects++;
            var key = RandomNumberGenerator.GetBytes(32);
            var (client, server) = FullDuplexStream.CreatePair();
            await serve(new AesGcmDuplexStream(server, key));
            return new RpcHandshakeResult(new AesGcmDuplexStream(client, key), 42, new(42, "tordarenvpn-service.exe"));
        }
    }

    private sealed class FailingHandshake(Exception error) : IRpcHandshakeClient
    {
        public Task<RpcHandshakeResult> Connect(string publicPipeName, CancellationToken cancellationToken) => Task.FromException<RpcHandshakeResult>(error);
    }

    private sealed class Service : IRpcContractController
    {
        public ImmutableArray<string> Ips { get; private set; }
        public Task WaitUntilReadyForConnect(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task<bool> IsServiceReady(CancellationToken cancellationToken = default) => Task.FromResult(true);
        public Task StopService(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task SetServiceStartType(bool autoStart, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StartUpdate(string installerPath, string expectedSha512, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task<bool> Connect(ConnectionRequest<VpnCredentials> request, CancellationToken cancellationToken) =>
            Task.FromResult(request.Credentials.Servers.Single().Ip == "127.0.0.1");
        public Task<bool> DetectOtherVpn(CancellationToken cancellationToken) => Task.FromResult(false);
        public Task Pause(TimeSpan duration, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task<bool> Resume(CancellationToken cancellationToken) => Task.FromResult(true);
        public Task Disconnect(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task TearDownTunnel(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task<VpnConnectionState> GetConnectionState(CancellationToken cancellationToken = default) =>
            Task.FromResult(new VpnConnectionState("de-fra", VpnConnectionStatus.Connected));
        public Task<DateTime?> GetLastConnectionTime(CancellationToken cancellationToken) => Task.FromResult<DateTime?>(null);
        public Task SetCrashReportEnabled(bool isEnabled, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task SetKillSwitchEnabled(bool isEnabled, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task SetSplitTunnelingEnabled(bool isEnabled, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task SetSplitTunnelingApps(ImmutableArray<string> appPaths, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task SetSplitTunnelingIps(ImmutableArray<string> ips, CancellationToken cancellationToken)
        {
            Ips = ips;
            return Task.CompletedTask;
        }
    }

    /// <summary>The app's wiring: the RPC client on the service pipe and the contract proxy over it.</summary>
    private static IContainer AppContainer(IRpcHandshakeClient handshake)
    {
        var builder = new ContainerBuilder();
        builder.RegisterInstance(handshake).As<IRpcHandshakeClient>();
        builder.RegisterInstance(NullLoggerFactory.Instance).As<ILoggerFactory>();
        builder.RegisterGeneric(typeof(NullLogger<>)).As(typeof(ILogger<>));
        builder.RegisterRpcClient("TordaRenVPN\\v1\\TordaRenService\\Server");
        builder.RegisterRpcContract<IRpcContractController>();
        return builder.Build();
    }

    private static Func<Stream, Task> Serve(object target, List<JsonRpc>? servers = null) => stream =>
    {
        var rpc = new JsonRpc(stream);
        rpc.AddLocalRpcTarget(target);
        rpc.StartListening();
        servers?.Add(rpc);
        return Task.CompletedTask;
    };

    [Fact]
    public async Task A_call_through_the_app_proxy_reaches_the_service_and_returns_its_result()
    {
        var service = new Service();
        using var container = AppContainer(new InMemoryHandshake(Serve(service)));
        var contract = container.Resolve<IRpcContractController>();

        var state = await contract.GetConnectionState();
        var connected = await contract.Connect(new ConnectionRequest<VpnCredentials>
        {
            CityCode = "de-fra",
            Credentials = new VpnCredentials { UserName = "u", Password = "p", Servers = [new AsaInfo { Domain = "gw", Ip = "127.0.0.1" }] }
        }, CancellationToken.None);
        await contract.SetSplitTunnelingIps(["10.0.0.0/8"], CancellationToken.None);

        Assert.Equal(new VpnConnectionState("de-fra", VpnConnectionStatus.Connected), state);
        Assert.True(connected);
        Assert.Equal(["10.0.0.0/8"], service.Ips.ToArray());
    }

    [Fact]
    public async Task A_dropped_connection_is_made_again_on_the_next_call()
    {
        var servers = new List<JsonRpc>();
        var handshake = new InMemoryHandshake(Serve(new Service(), servers));
        using var container = AppContainer(handshake);
        var contract = container.Resolve<IRpcContractController>();

        Assert.True(await contract.IsServiceReady());
        servers[0].Dispose();
        await Task.Delay(50);

        Assert.True(await contract.IsServiceReady());
        Assert.Equal(2, handshake.Connects);
    }

    [Fact]
    public async Task An_unreachable_service_pipe_surfaces_as_ServiceUnavailableException()
    {
        using var container = AppContainer(new FailingHandshake(new OperationCanceledException("public pipe connect timed out")));
        var contract = container.Resolve<IRpcContractController>();

        await Assert.ThrowsAsync<ServiceUnavailableException>(() => contract.SetKillSwitchEnabled(true, CancellationToken.None));
    }

    [Fact]
    public async Task A_frame_altered_in_transit_is_refused()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var wire = new MemoryStream();
        await using (var writer = new AesGcmDuplexStream(wire, key, leaveInnerOpen: true))
        {
            await writer.WriteAsync("{\"jsonrpc\":\"2.0\"}"u8.ToArray());
            await writer.FlushAsync();
        }

        var frame = wire.ToArray();
        var intact = new AesGcmDuplexStream(new MemoryStream(frame), key);
        var buffer = new byte[64];
        Assert.Equal(17, await intact.ReadAsync(buffer));

        frame[^20] ^= 0x01;
        var altered = new AesGcmDuplexStream(new MemoryStream(frame), key);
        await Assert.ThrowsAnyAsync<CryptographicException>(async () => await altered.ReadAsync(buffer));

        var otherKey = new AesGcmDuplexStream(new MemoryStream(wire.ToArray()), RandomNumberGenerator.GetBytes(32));
        await Assert.ThrowsAnyAsync<CryptographicException>(async () => await otherKey.ReadAsync(buffer));
    }

    [Fact]
    public void Both_sides_combine_the_salts_into_the_same_bytes_client_first()
    {
        var clientSalt = RandomNumberGenerator.GetBytes(16);
        var serverSalt = RandomNumberGenerator.GetBytes(16);

        var onClient = HandshakeSaltCombiner.Combine(clientSalt, serverSalt);
        var onServer = HandshakeSaltCombiner.Combine(clientSalt, serverSalt);

        Assert.Equal(onClient, onServer);
        Assert.Equal(32, onClient.Length);
        Assert.Equal(clientSalt, onClient[..16]);
        Assert.Equal(serverSalt, onClient[16..]);
    }
}
