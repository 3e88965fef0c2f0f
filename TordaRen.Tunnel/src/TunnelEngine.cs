using System.Net;
using System.Net.Sockets;
using TordaRen.Common;
using TordaRen.Common.Concurrency;
using CommunityToolkit.Mvvm.Messaging;
using TordaRen.Tunnel.Abstract;
using TordaRen.Wintun;
using Microsoft.Extensions.Logging;

namespace TordaRen.Tunnel;

/// <summary>
/// Orchestrates the IPsec data path:
///   Wintun → transport (encrypt, UDP or TCP) → server
///   server → transport (UDP or TCP, decrypt) → Wintun
///
/// Read and write run concurrently as two independent loops so an incoming
/// packet does not block sending an outgoing one.
/// </summary>
public sealed class TunnelEngine(
    ILoggerFactory loggerFactory,
    IWintunAdapterManager adapterManager,
    IMessenger          messenger) : ITunnelEngine, IAsyncDisposable
{
    private readonly ILogger _logger = loggerFactory.CreateLogger<TunnelEngine>();

    // -------------------------------------------------------------------------
    // Mutable state
    // -------------------------------------------------------------------------

    private WintunAdapter?       _adapter;
    private WintunSession?       _session;
    private ITunnelTransport?    _transport;
    private TunnelConfiguration? _config;

    private CancellationTokenSource? _cts;
    private CancellationTokenSource? _loopCts;     // linked to _cts; replaced each time the read/write loops start
    private CancellationTokenSource? _watcherCts;  // linked to _cts; watches ReconnectRequired/ServerClosedConnection of the CURRENT transport
    private Task?                    _readTask;
    private Task?                    _writeTask;
    private Task?                    _transportWatcherTask;

    // Serializes reconnect attempts and Stop.
    private readonly AsyncLock _reconnectLock = new();

    // Cancellation of the current MOBIKE attempt — a user-triggered abort can
    // interrupt the attempt in flight.
    private readonly System.Threading.Lock _reconnectAttemptCtsGate = new();
    private CancellationTokenSource?       _reconnectAttemptCts;

    // EngineDied: signals an unexpected death of the engine.
    // A fresh StartAsync replaces the TCS so it does not leak across reconnects.
    // RunContinuationsAsynchronously — continuations do not execute synchronously on the thread that
    // completes the TCS.
    private TaskCompletionSource    _engineDiedTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

    // ServerInitiatedDisconnect: signals that the server closed the connection.
    private TaskCompletionSource    _serverInitiatedDisconnectTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Task EngineDied => _engineDiedTcs.Task;
    public Task ServerInitiatedDisconnect => _serverInitiatedDisconnectTcs.Task;

    // Wintun adapter LUID.
    public ulong AdapterLuid { get; private set; }

    // Assigned address and DNS server reported by the transport — empty without a transport.
    public string AssignedIp => _transport?.AssignedIp?.ToString() ?? string.Empty;
    public string DnsServer  => _transport?.DnsServer?.ToString()  ?? string.Empty;

    // -------------------------------------------------------------------------
    // Public API
    // -------------------------------------------------------------------------

    /// <summary>
    /// Starts the tunnel: opens the Wintun adapter, creates the transport
    /// and starts the bidirectional packet loop.
    /// <para>
    /// The adapter is created before the transport.
    /// </para>
    /// <para>
    /// If the Wintun session creation fails, the adapter is invalidated and
    /// we retry once with a fresh adapter — no manual cleanup needed.
    /// </para>
    /// </summary>
    public async Task StartAsync(TunnelConfiguration config, CancellationToken ct)
    {
        _logger.LogInformation("Starting tunnel engine → {Host}", config.ServerHost);

        // Preserve per-engine config.
        _config = config;

        // Clean state from a potentially previous Stop() — the TCS instances complete
        // only once; for a new StartAsync they must be replaced anyway.
        _engineDiedTcs               = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _serverInitiatedDisconnectTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // Step 1 — Wintun adapter
        _adapter = adapterManager.EnsureAdapter();
        AdapterLuid = _adapter.Luid;

        try
        {
            _session = _adapter.StartSession();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Wintun session creation failed — invalidating adapter and retrying once");
            // Invalidate raises Invalidated, but this engine subscribes only after the transport
            // exists, so the retry does not trip its own handler.
            adapterManager.Invalidate();
            _adapter    = adapterManager.EnsureAdapter();
            AdapterLuid = _adapter.Luid;
            // A second failure is not caught and propagates to the caller; no transport has been
            // created yet at that point.
            _session    = _adapter.StartSession();
        }

        // Step 2 — create the transport.
        try
        {
            _transport = await config.CreateTransport(loggerFactory, ct);
        }
        catch
        {
            // Error cascade: if the transport fails, release the session before propagation.
            _session?.Dispose();
            _session = null;
            throw;
        }

        // Step 3 — bidirectional loop
        _cts = new CancellationTokenSource();
        // Subscribed only after the loops can exist; StopAsync unsubscribes before anything else
        // so no late event touches disposed state.
        adapterManager.Invalidated += OnAdapterInvalidated;

        StartLoops();
        _logger.LogInformation("Tunnel engine started (adapter LUID=0x{Luid:X16})", AdapterLuid);
    }

    /// <summary>Stops the tunnel and releases all adapter and transport resources.</summary>
    public async Task StopAsync()
    {
        _logger.LogInformation("Stopping tunnel engine");
        adapterManager.Invalidated -= OnAdapterInvalidated;

        // Cancelling _cts first also cancels the linked loop and watcher sources, so in-flight
        // loops start unwinding before the lock is awaited.
        if (_cts is not null)
            await _cts.CancelAsync();

        // Block reconnect attempts from sneaking back in after Stop: the same lock
        // TryMobikeReconnectAsync respects. After this line no reconnect can deliver
        // a new session into the _session field being overwritten below.
        using (await _reconnectLock.LockAsync(CancellationToken.None))
        {
            await StopLoopsAsync();

            _session?.Dispose();
            _session = null;
            _adapter = null;

            if (_transport is not null)
            {
                await _transport.DisposeAsync();
                _transport = null;
            }
        }

        // Disposed outside the lock and only after the loops that used its linked tokens have
        // completed.
        AtomicDispose.SwapAndDispose(ref _cts);
        _readTask             = null;
        _writeTask            = null;
        _transportWatcherTask = null;

        _logger.LogInformation("Tunnel engine stopped");
    }

    /// <summary>
    /// MOBIKE reconnect on a network handover — moves the existing session
    /// to a new local address.
    /// </summary>
    /// <param name="preemptInFlight">
    /// Default false: network events respect the lock — if it's taken, the event
    /// is dropped. True only for the user's abort — cancel the in-flight attempt.
    /// </param>
    public async Task<bool> TryMobikeReconnectAsync(IPAddress? newLocalIp, CancellationToken ct, bool preemptInFlight = false)
    {
        IDisposable? reconnectLock = await AcquireReconnectLockAsync(preemptInFlight, ct);
        if (reconnectLock is null)
        {
            _logger.LogInformation("Transport reconnect skipped — another reconnect is in progress");
            return false;
        }

        try
        {
            // TryMobikeReconnectAsync may also be called AFTER StopAsync has cancelled and
            // disposed _cts. Guard early: if _cts doesn't exist/already
            // cancelled — the tunnel is DISCONNECTING, a reconnect is pointless.
            var engineCts = _cts;
            if (engineCts is null || engineCts.IsCancellationRequested)
            {
                _logger.LogWarning("Transport reconnect skipped — tunnel engine is not running");
                return false;
            }

            // Step 0 — MOBIKE is meaningless without a NEW local IP: UPDATE_SA_ADDRESSES
            // announces the new local endpoint. If the caller has no fresh IP — instant failure.
            if (newLocalIp is null)
            {
                _logger.LogWarning("MOBIKE not possible — no new local IP, connection owner will reconnect fresh");
                return false;
            }

            // Per-attempt CTS linked to the caller's ct; a user abort cancels it
            // through CancelInFlightAttempt.
            using var attemptLinkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Publishing the attempt source lets a concurrent preempting call cancel it; it is
            // cleared in the finally before the using disposes it, so CancelInFlightAttempt at
            // worst sees a disposed source.
            SetReconnectAttempt(attemptLinkedCts);
            try
            {
                return await RunMobikeAttemptAsync(newLocalIp!, attemptLinkedCts.Token);
            }
            finally
            {
                SetReconnectAttempt(null);
            }
        }
        finally
        {
            reconnectLock.Dispose();
        }
    }

    /// <summary>
    /// User's abort mode: cancel the in-flight attempt, then await the lock. Network-event
    /// calls pass through <see cref="AsyncLock.TryLockAsync"/> and are dropped when busy.
    /// Returns null when the lock is busy and no preemption was requested.
    /// </summary>
    private async Task<IDisposable?> AcquireReconnectLockAsync(bool preemptInFlight, CancellationToken ct)
    {
        if (!preemptInFlight)
            return await _reconnectLock.TryLockAsync(ct);

        // Cancel before waiting: otherwise the user's abort would queue behind the very attempt it
        // is meant to interrupt.
        CancelInFlightAttempt();
        return await _reconnectLock.LockAsync(ct);
    }

    private void CancelInFlightAttempt()
    {
        CancellationTokenSource? inFlight;
        using (_reconnectAttemptCtsGate.EnterScope()) inFlight = _reconnectAttemptCts;

        // ObjectDisposedException: TryMobikeReconnectAsync clears the field and then
        // disposes its attempt CTS — an object read just before that may already be
        // disposed. If so, the attempt is already gone and cancellation isn't needed.
        try { inFlight?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private void SetReconnectAttempt(CancellationTokenSource? attemptCts)
    {
        using (_reconnectAttemptCtsGate.EnterScope()) _reconnectAttemptCts = attemptCts;
    }

    /// <summary>
    /// MOBIKE on the same session: one UPDATE_SA_ADDRESSES exchange,
    /// then the read/write loops restart on the same transport.
    /// If the update fails, the connection owner reconnects with a
    /// new session.
    /// </summary>
    private async Task<bool> RunMobikeAttemptAsync(IPAddress newLocalIp, CancellationToken attemptCt)
    {
        // Only the read/write loops and the watcher are cancelled here; the transport and adapter
        // stay up because MOBIKE keeps the same session.
        await StopIoLoopsForReconnectAsync();

        if (!await SendMobikeUpdateAsync(newLocalIp, attemptCt))
            return false;

        // EngineDied/ServerInitiatedDisconnect sources that already fired are replaced
        // so they represent the resumed session.
        ResetFiredEngineSignals();

        // StartLoops also restarts the transport watcher on a new watcherCts, since the previous
        // watcher was cancelled above.
        StartLoops();

        _logger.LogInformation("Transport reconnected via MOBIKE (ip={Ip} dns={Dns})",
            AssignedIp, DnsServer);
        return true;
    }

    private async Task StopIoLoopsForReconnectAsync()
    {
        // The watcher task is not awaited here, unlike in StopLoopsAsync; StartLoops later cancels
        // and replaces its source.
        if (_loopCts is not null) await _loopCts.CancelAsync();
        if (_watcherCts is not null) await _watcherCts.CancelAsync();
        await Task.WhenAll(_readTask ?? Task.CompletedTask,
                           _writeTask ?? Task.CompletedTask);
    }

    private void ResetFiredEngineSignals()
    {
        if (_engineDiedTcs.Task.IsCompleted)
            _engineDiedTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (_serverInitiatedDisconnectTcs.Task.IsCompleted)
            _serverInitiatedDisconnectTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private async Task<bool> SendMobikeUpdateAsync(IPAddress? newLocalIp, CancellationToken ct)
    {
        if (_transport is null)
        {
            _logger.LogWarning("MOBIKE not possible — no transport, connection owner will reconnect fresh");
            return false;
        }

        _logger.LogInformation("MOBIKE: sending UPDATE_SA_ADDRESSES to {Ip}", newLocalIp);

        try
        {
            var ok = await _transport.TryMobikeUpdateAsync(newLocalIp, ct);
            if (!ok)
                _logger.LogWarning("MOBIKE: UPDATE_SA_ADDRESSES failed — connection owner will reconnect fresh");
            return ok;
        }
        catch (OperationCanceledException)
        {
            // Cancellation of the attempt propagates to the caller.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "MOBIKE: TryMobikeUpdateAsync threw — connection owner will reconnect fresh");
            return false;
        }
    }

    /// <summary>Cancels read/write loops; the transport and adapter keep running.</summary>
    private async Task StopLoopsAsync()
    {
        if (_loopCts is not null) await _loopCts.CancelAsync();
        if (_watcherCts is not null) await _watcherCts.CancelAsync();

        await Task.WhenAll(_readTask ?? Task.CompletedTask, _writeTask ?? Task.CompletedTask, _transportWatcherTask ?? Task.CompletedTask);

        // loopCts is single-use; at the next start a fresh source is created.
        AtomicDispose.SwapAndDispose(ref _loopCts);
        AtomicDispose.SwapCancelAndDispose(ref _watcherCts);
        _readTask             = null;
        _writeTask            = null;
        _transportWatcherTask = null;
    }

    private void StartLoops()
    {
        // Replace the previous loopCts so the old (cancelled) instance doesn't leak.
        AtomicDispose.SwapAndDispose(ref _loopCts);
        // The null-forgiving operator relies on StartAsync having created _cts before the first
        // StartLoops; the reconnect path checks _cts first.
        _loopCts = CancellationTokenSource.CreateLinkedTokenSource(_cts!.Token);

        // Capture the token so the loops keep checking the source they were started with.
        var loopCt = _loopCts.Token;
        _readTask  = Task.Run(() => ReadLoopAsync(loopCt),  loopCt);
        _writeTask = Task.Run(() => WriteLoopAsync(loopCt), loopCt);

        // Watcher watches the CURRENT transport — restarted on reconnect.
        // Linked to _cts so Stop stops it, and to a separate watcherCts to stop on reconnect.
        AtomicDispose.SwapCancelAndDispose(ref _watcherCts);
        _watcherCts = CancellationTokenSource.CreateLinkedTokenSource(_cts!.Token);
        _transportWatcherTask = WatchTransportSignalsAsync(_transport, _watcherCts.Token);
    }

    private async Task WatchTransportSignalsAsync(ITunnelTransport? transport, CancellationToken watcherCt)
    {
        if (transport is null) return;

        try
        {
            // Two independent signals, both propagated to the engine:
            //   1) ReconnectRequired — the transport requests a reconnect.
            //   2) ServerClosedConnection — the server explicitly terminated the
            //      connection.
            await Task.WhenAny(
                transport.ReconnectRequired,
                transport.ServerClosedConnection,
                Task.Delay(Timeout.Infinite, watcherCt));

            // Checked first so a watcher cancelled for reconnect or Stop raises no signal, even if
            // a transport signal completed at the same moment.
            if (watcherCt.IsCancellationRequested) return;

            // ServerClosedConnection wins over ReconnectRequired when both are complete: a server
            // that ended the IKE SA is not worth reconnecting to.
            if (transport.ServerClosedConnection.IsCompleted)
            {
                _logger.LogInformation("IPsec: server closed IKE SA — disconnecting cleanly");
                _serverInitiatedDisconnectTcs.TrySetResult();
                return;
            }

            // Reached only when ReconnectRequired completed, so this await finishes at once and
            // yields its cause.
            var cause = await transport.ReconnectRequired;
            _logger.LogWarning("IPsec transport requires reconnect ({Cause}) — requesting reconnect from connection owner", cause);
            // Publish INTENT to reconnect — the connection owner receives it via the
            // messenger and decides how to reconnect. We don't pass newLocalIp: the caller
            // knows the new network state better.
            messenger.Send(new TransportReconnectRequestedMessage(this, cause));
        }
        catch (OperationCanceledException)
        {
            // Normal path on watcherCt cancellation.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "WatchTransportSignalsAsync failed");
            // Any other fault in the watcher is treated as engine death, because transport signals
            // would otherwise go unobserved.
            _engineDiedTcs.TrySetResult();
        }
    }

    // -------------------------------------------------------------------------
    // Data path
    // -------------------------------------------------------------------------

    /// <summary>
    /// Wintun → Transport. Blocks on ReceivePacket;
    /// each IP packet is encrypted by the transport and sent via UDP or TCP.
    /// </summary>
    private async Task ReadLoopAsync(CancellationToken cancellationToken)
    {
        _logger.LogDebug("Read loop (Wintun→ESP) started");
        long count       = 0;
        bool adapterFailed = false;

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The using releases each packet back to the Wintun ring once it has been sent.
                using var packet = _session!.ReceivePacket(cancellationToken);
                if (packet is null)
                {   // cancelled or the adapter failed
                    // A null packet without cancellation means the adapter failed; only that case
                    // notifies adapterManager.
                    adapterFailed = !cancellationToken.IsCancellationRequested;
                    break;
                }

                count++;

                // Transport.SendAsync encrypts and sends the packet.
                await _transport!.SendAsync(packet, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // expected shutdown
        }
        catch (SocketException sockEx)
        {
            _logger.LogWarning(sockEx, "Read loop ended — UDP send failed ({E}), reconnect requested",
                sockEx.SocketErrorCode);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Read loop terminated unexpectedly");
        }

        _logger.LogDebug("Read loop ended after {N} packets", count);
        if (adapterFailed)
            adapterManager.NotifyOnFailed();
    }

    private void OnAdapterInvalidated(object? sender, EventArgs e)
    {
        // Cancels only the loops; the transport and session stay alive until StopAsync. A race
        // with SwapAndDispose can leave a disposed source, which is ignored.
        try { _loopCts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Transport → Wintun. Blocks on ReceiveAsync (the transport decrypts); decrypted
    /// payload written to the Wintun ring.
    /// </summary>
    private async Task WriteLoopAsync(CancellationToken ct)
    {
        _logger.LogDebug("Write loop (ESP→Wintun) started");
        long count = 0;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                // A SocketException or other fault ends only this loop; nothing here completes
                // EngineDied.
                ReadOnlyMemory<byte> decrypted = await _transport!.ReceiveAsync(ct);
                count++;
                // SendPacket is synchronous; the payload is copied into the Wintun ring before the
                // next ReceiveAsync can reuse the buffer.
                _session!.SendPacket(decrypted.Span);
            }
        }
        catch (OperationCanceledException)
        {
            // expected shutdown
        }
        catch (SocketException sockEx)
        {
            _logger.LogWarning(sockEx, "Write loop ended — UDP receive failed ({E}), reconnect requested",
                sockEx.SocketErrorCode);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Write loop terminated unexpectedly");
        }

        _logger.LogDebug("Write loop ended after {N} packets", count);
    }

    // -------------------------------------------------------------------------
    // IAsyncDisposable
    // -------------------------------------------------------------------------

    public ValueTask DisposeAsync() => new(StopAsync());
}
