/*
 * Carries IP packets over an IPsec session. Connect creates the IKE session and the first ESP
 * state, then the private constructor wires the data plane, the inbound IKE parser, the CHILD_SA
 * rekey parts and the background loops, which all share one cancellation source. Outbound packets
 * are encrypted and sent on the session's UDP socket, and inbound datagrams are split between IKE
 * handling and ESP decryption. I/O failures and loss of reachability complete ReconnectRequired,
 * which a successful MOBIKE update resets. DisposeAsync stops and awaits the loops before it
 * releases SA state and the IKE session.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using TordaRen.IpSec.Constants;
using TordaRen.IpSec.Esp;
using TordaRen.IpSec.Ike.Message;
using TordaRen.IpSec.Ike.Session;
using TordaRen.IpSec.Sockets;
using TordaRen.Tunnel.Abstract;
using TordaRen.Wintun;
using Microsoft.Extensions.Logging;

namespace TordaRen.Tunnel.Ipsec;

internal sealed partial class IpsecTunnelTransport : ITunnelTransport
{
    private readonly IIkeSession _ike;
    private readonly TunnelUdpClient _tunnelSocket;
    private readonly ILogger _logger;

    private readonly ChildSaStateManager _childSaStateManager;
    private readonly EspDataPlane _espDataPlane;
    private readonly IkeInboundParser _ikeParser;
    private readonly ChildSaRekeyResponder _childSaRekeyResponder;
    /// <summary>
    /// Shared by the inbound parser and the rekey initiator, so both work on one instance.
    /// </summary>
    private readonly IkeRequestResponseManager _ikeResponseManager = new();
    /// <summary>
    /// One lock handed to both the rekey initiator and the rekey responder.
    /// </summary>
    private readonly TordaRen.Common.Concurrency.AsyncLock _ikeSendLock = new();
    private readonly CancellationTokenSource _backgroundCts;
    /// <summary>
    /// Not readonly because TryMobikeUpdateAsync may replace it with a newly started loop;
    /// DisposeAsync awaits whichever task is current.
    /// </summary>
    private Task _keepAliveTask;
    private readonly Task _childSaRekeyTask;
    private readonly InternetReachabilityMonitor _internetReachabilityMonitor;

    /// <summary>
    /// Incremented only in ReceiveAsync and logged in DisposeAsync; _udpReceived is also passed to
    /// the data plane with each ESP datagram.
    /// </summary>
    private long _udpReceived;
    private long _ikeReceived;
    private volatile bool _childSaRekeyInProgress;

    /// <summary>
    /// Not readonly because TryMobikeUpdateAsync swaps in a fresh source once this one has
    /// completed, so callers must re-read ReconnectRequired after a successful update to see later
    /// failures.
    /// </summary>
    private TaskCompletionSource<TransportReconnectCause> _reconnectRequiredTcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Completed when the data plane reports that the server closed the connection, and never reset
    /// afterwards.
    /// </summary>
    private readonly TaskCompletionSource _serverClosedConnectionTcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Task<TransportReconnectCause> ReconnectRequired => _reconnectRequiredTcs.Task;
    public Task ServerClosedConnection => _serverClosedConnectionTcs.Task;
    public IPAddress AssignedIp => _ike.AssignedIp;
    public IPAddress DnsServer => _ike.DnsServer;

    public async Task<bool> TryMobikeUpdateAsync(IPAddress newLocalIp, CancellationToken ct)
    {
        var result = await _ike.UpdateSaAddressesAsync(newLocalIp, ct);

        // A failed address update returns without touching the reconnect source or the keepalives.
        if (!result)
            return false;

        // A reconnect request that was already raised is discarded by replacing the completed
        // source. A source that has not completed is kept, so existing awaiters still see a later
        // failure.
        if (_reconnectRequiredTcs.Task.IsCompleted)
            _reconnectRequiredTcs = new TaskCompletionSource<TransportReconnectCause>(
                TaskCreationOptions.RunContinuationsAsynchronously);

        // The new path may be behind NAT when the old one was not. A new loop starts only if the
        // current keepalive task has finished, so a running loop isn't duplicated.
        if (_ike.NatDetected && _keepAliveTask.IsCompleted)
            _keepAliveTask = StartNatKeepalive();

        return true;
    }

    private Task StartNatKeepalive()
    {
        _logger.LogInformation(
            "IPsec: NAT detected — NAT-T keepalives enabled ({I} s interval)",
            (int)NatKeepaliveLoop.NatKeepaliveInterval.TotalSeconds);

        // The loop runs on the background token, so DisposeAsync's cancel stops it; the returned
        // task is kept so that dispose can await it.
        return new NatKeepaliveLoop(_tunnelSocket, _logger, _backgroundCts.Token).LoopTask;
    }

    // Private — use Connect()
    private IpsecTunnelTransport(IIkeSession ike, TunnelUdpClient tunnelSocket, EspState espState,
        ILogger logger)
    {
        _ike = ike;
        _logger = logger;
        _tunnelSocket = tunnelSocket;

        // A single source for all background work: the state manager, the keepalive loop, the
        // rekey scheduler and the reachability monitor all take its token.
        _backgroundCts = new CancellationTokenSource();

        // Built first because the data plane and both rekey parts take it.
        _childSaStateManager = new ChildSaStateManager(logger, _backgroundCts.Token, espState);
        _espDataPlane = new EspDataPlane(logger, _childSaStateManager);
        _ikeParser = new IkeInboundParser(ike, tunnelSocket, _ikeResponseManager, logger);

        // Initiator and responder share the send lock and the state manager, and both report rekey
        // progress through the same flag setter.
        var rekeyInitiator = new ChildSaRekeyInitiator(
            ike, tunnelSocket, _ikeResponseManager, _childSaStateManager, _ikeSendLock,
            v => _childSaRekeyInProgress = v, logger);
        _childSaRekeyResponder = new ChildSaRekeyResponder(
            ike, tunnelSocket, _childSaStateManager, _ikeSendLock, v => _childSaRekeyInProgress = v,
            logger);

        if (ike.NatDetected)
        {
            _keepAliveTask = StartNatKeepalive();
        }
        else
        {
            _logger.LogInformation("IPsec: no NAT detected — NAT-T keepalives disabled");
            // A completed task keeps the field awaitable in DisposeAsync and lets
            // TryMobikeUpdateAsync start keepalives later.
            _keepAliveTask = Task.CompletedTask;
        }

        _childSaRekeyTask = new ChildSaRekeyScheduler(ike, _childSaStateManager, rekeyInitiator, logger,
            _backgroundCts.Token).LoopTask;

        // The callback reads _reconnectRequiredTcs each time it runs, so after a MOBIKE swap it
        // completes the new source with InternetLost.
        _internetReachabilityMonitor =
            new InternetReachabilityMonitor(
                () => _reconnectRequiredTcs.TrySetResult(TransportReconnectCause.InternetLost), logger,
                _backgroundCts.Token);
    }

    /// <summary>
    /// Creates the IKE session first. Its CHILD_SA keys seed the ESP session, and its own socket
    /// becomes the tunnel socket, so IKE and ESP traffic share one UDP socket.
    /// </summary>
    public static async Task<ITunnelTransport> Connect(IPAddress serverIp, string serverHostname, string localIdentity,
        string eapPassword, IdType localIdentityType, ILoggerFactory lf,
        IkeFinalAuthKeySource finalAuthKeySource, X509Certificate2? caCertificate, CancellationToken ct)
    {
        var ike = await IkeSession.CreateAsync(serverIp, serverHostname, localIdentity, eapPassword, localIdentityType,
            lf.CreateLogger<IkeSession>(), caCertificate, finalAuthKeySource, ct);
        var sa = ike.ChildSaKeys;
        var esp = EspSession.Create(sa, lf.CreateLogger<EspSession>());
        var sock = ike.TunnelSocket;
        var logger = lf.CreateLogger<IpsecTunnelTransport>();

        // Pairs the ESP session with the SPIs from the same CHILD_SA keys.
        var espState = new EspState(esp, sa.LocalSpi, sa.RemoteSpi);

        return new IpsecTunnelTransport(ike, sock, espState, logger);
    }

    public async Task SendAsync(SafePacketHandle ipPacket, CancellationToken ct)
    {
        try
        {
            var encrypted = _espDataPlane.Encrypt(ipPacket.Span);

            await _tunnelSocket.SendAsync(encrypted, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure except cancellation requests a reconnect and then rethrows. TrySetResult
            // keeps the first cause if one was already set.
            _reconnectRequiredTcs.TrySetResult(ClassifyIoFailure(ex));
            throw;
        }
    }

    public async ValueTask<ReadOnlyMemory<byte>> ReceiveAsync(CancellationToken ct)
    {
        while (true)
        {
            UdpReceiveResult udpResult;
            try
            {
                udpResult = await _tunnelSocket.ReceiveAsync(ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _reconnectRequiredTcs.TrySetResult(ClassifyIoFailure(ex));
                throw;
            }

            var data = udpResult.Buffer;

            // Counted before any checks, so every datagram, even one that is later discarded,
            // refreshes the reachability monitor's inbound time.
            _udpReceived++;
            _internetReachabilityMonitor.NoteInbound();

            // Too short for either check. A 1-byte datagram, for example, is counted, reported as
            // undecodable, and the loop waits for the next one.
            if (data.Length < 4)
            {
                _logger.LogDebug("IPsec: UDP datagram too short ({L}B) — discarded", data.Length);
                await _espDataPlane.NoteUndecodableAsync();
                continue;
            }

            // IKE messages share the socket; they go to HandleIncomingIke and are never returned
            // to the caller.
            if (IkePacket.StartsWithNonEspMarker(data))
            {
                _ikeReceived++;
                HandleIncomingIke(data, ct);
                continue;
            }

            // The running datagram count and the sender go along with the ciphertext. A null
            // packet means there is nothing to deliver, and the loop reads again.
            var (plaintextPacket, serverClosedConnection) =
                await _espDataPlane.TryReceiveEspAsync(data, _udpReceived, udpResult.RemoteEndPoint);

            // Closure is signalled but does not end the loop; a packet decrypted by the same call
            // is still returned.
            if (serverClosedConnection)
                _serverClosedConnectionTcs.TrySetResult();

            if (plaintextPacket != null)
                return plaintextPacket.Value;
        }
    }

    /// <summary>
    /// A SocketException maps to SocketFailed; any other exception, such as one from encryption,
    /// maps to TransportFailed.
    /// </summary>
    private static TransportReconnectCause ClassifyIoFailure(Exception ex) =>
        ex is System.Net.Sockets.SocketException
            ? TransportReconnectCause.SocketFailed
            : TransportReconnectCause.TransportFailed;

    public async ValueTask DisposeAsync()
    {
        // Cancelling first lets the keepalive, rekey and reachability loops exit before the state
        // they use is released below.
        await _backgroundCts.CancelAsync();
        // The prune timer is cancelled here as a separate step, apart from the background token.
        _childSaStateManager.CancelPruneTimer();

        await Task.WhenAll(_keepAliveTask, _childSaRekeyTask, _internetReachabilityMonitor.LoopTask);
        _backgroundCts.Dispose();

        _logger.LogInformation("IPsec transport stats: udpRx={R} ikeRx={IKE}", _udpReceived, _ikeReceived);

        _childSaStateManager.LogCurrentStats();
        _childSaStateManager.DisposeCurrent();
        _childSaStateManager.DisposeRetainedState();

        // The IKE session, which owns the shared socket, is disposed last, after all ESP state.
        await _ike.DisposeAsync();
    }
}
