using TordaRen.Common;
using TordaRen.Common.Network;
using TordaRen.Common.Concurrency;
using TordaRen.Common.Extensions;
using TordaRen.Common.PowerEvents;
using TordaRen.Rpc.Contract.Entities.Connection;
using TordaRen.Rpc.Contract.Enums;
using TordaRen.Core.Extensions;
using TordaRen.Service.Features.Vpn.Abstractions;
using TordaRen.Service.Features.Vpn.Connections.Ikev2;
using TordaRen.Service.Features.Vpn.ConnectionLifecycle.Pause;
using TordaRen.Service.Features.Vpn.Reconnect;
using TordaRen.Lifecycle.Events;
using TordaRen.Service.Features.Vpn.SharedEvents;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace TordaRen.Service.Features.Vpn;

/// <summary>
/// Service-level authority over the VPN connection lifecycle.
///
/// This layer owns the business logic:
///   • What to connect to (an endpoint per city via <see cref="IIkev2VpnConnectionFactory"/>)
///   • When to auto-reconnect (network change, system resume, transport death)
///   • Pause with auto-resume, and manual resume
///   • Status publishing (used by RPC and UI)
///   • Service shutdown orchestration
///
/// The actual VPN transport is encapsulated in <see cref="IVpnConnection"/> instances.
///
/// Connection flow (Connect):
///   1. Tear down any existing connection.
///   2. Wait for the network.
///   3. Connect to the endpoint and confirm the tunnel carries traffic.
///   4. On success: start the engine-died watcher, register network handlers, publish "connected".
///   5. On failure: tear down and publish the error.
///
/// Reconnect flow:
///   Triggered by network address change, system resume, or the connection itself.
///   Tries an in-place redial first, otherwise reconnects to the same endpoint with a
///   fixed backoff and a capped number of attempts (3, or 5 after internet loss).
/// </summary>
internal sealed class VpnConnectionService(
    IMessenger messenger,
    ISystemPowerMonitor systemPowerMonitor,
    IIkev2VpnConnectionFactory ikev2,
    IInternetConnectivityChecker connectivityChecker,
    ILogger<VpnConnectionService> logger)
    : IVpnConnectionService, IAfterStartup, IBeforeShutdown
{
    private static readonly TimeSpan ReconnectAttemptTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ReconnectRetryBackoff = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan SuspendedIterationThreshold = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan PostConnectReachabilityFloor = TimeSpan.FromSeconds(1);

    private const int StandardMaxAttempts = 3;
    private const int InternetLostMaxAttempts = 5;

    private readonly IMessenger        messenger        = messenger;
    private readonly ISystemPowerMonitor systemPowerMonitor = systemPowerMonitor;
    private readonly IIkev2VpnConnectionFactory ikev2         = ikev2;
    private readonly IInternetConnectivityChecker connectivityChecker = connectivityChecker;
    private readonly ILogger<VpnConnectionService> logger  = logger;
    private readonly AsyncLock        _lifecycleGate   = new();
    private readonly ReconnectCoordinator _reconnect = new(logger);
    private readonly PauseAutoResumeTimer _pauseAutoResume = new(logger);

    // Cancels any connect/reconnect that is currently running.
    // Every new cancellation owns its own source, so stale callers can never cancel a newer connection.
    private readonly ExclusiveTokenSource _connectionCts = new();

    private VpnConnectionStatus _status;
    private IVpnConnection? _currentConnection;

    public string? LastConnectionCityCode => _currentConnection?.Descriptor.CityCode ?? _lastEndpoint?.CityCode;

    public Task OnAfterStartup()
    {
        // Publish the initial Disconnected state so the UI can query non-null state.
        PublishStatus(_status);
        return Task.CompletedTask;
    }

    public async Task OnBeforeShutdown() => await Disconnect();

    public VpnConnectionState GetCurrentConnection() => new(LastConnectionCityCode, _status);

    public async Task WaitUntilSettled()
    {
        // Taking the same lifecycle gate that connect, reconnect and teardown hold guarantees
        // that any of them still in flight has run through to its own cleanup before we return.
        using var _ = await _lifecycleGate.LockAsync();
    }

    // ─── START / STOP ─────────────────────────────────────────────────────────

    public Task<bool> Connect(ConnectionRequest<VpnCredentials> request, CancellationToken ct) =>
        ConnectInternal(Ikev2ConnectionEndpoint.Create(request, ikev2), ct);

    /// <summary>
    /// Serialized entry point. The whole connect decision (teardown → connect → watching) runs under
    /// the lifecycle gate so it can never interleave with <see cref="Disconnect"/>,
    /// <see cref="TearDownTunnel"/> or <see cref="Pause"/>.
    /// </summary>
    private async Task<bool> ConnectInternal(IConnectionEndpoint endpoint, CancellationToken ct)
    {
        // Every connect request owns a new epoch token. A newer request retires the previous
        // one, so a stale tear-down cannot act on the replacement.
        var epochToken = _connectionCts.CancelAndGetFreshToken();

        // Taken apart from the using, so a cancelled wait can be told apart from a cancel once the
        // lock is held. Only the wait needs the detached teardown.
        IDisposable lockHandle;
        try
        {
            lockHandle = await _lifecycleGate.LockAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // ct was cancelled before the lock was taken, so this epoch never ran its own teardown.
            // Hand teardown to a detached task so the caller isn't blocked.
            TeardownAbandonedEpoch(epochToken, endpoint.CityCode).SafeIgnore(logger);
            throw;
        }

        using var _ = lockHandle;

        return await ConnectCore(endpoint, epochToken, ct);
    }

    // ─── CONNECTION CORE (callers hold the lifecycle gate) ────────────────────

    // Endpoint of the most recent connect attempt; kept for reconnects and resume.
    private IConnectionEndpoint? _lastEndpoint;

    /// <summary>
    /// Fresh connection to <paramref name="endpoint"/>. Also reused by full reconnecting.
    /// </summary>
    /// <param name="isReconnect">
    /// True when invoked from a reconnect. A failure then leaves the status untouched so the
    /// background loop keeps retrying, instead of setting <see cref="VpnConnectionStatus.Disconnected"/>.
    /// </param>
    private async Task<bool> ConnectCore(IConnectionEndpoint endpoint, CancellationToken epochToken,
        CancellationToken ct, bool isReconnect = false)
    {
        // Set before any early return, so reconnect and resume use this endpoint even when this
        // attempt fails.
        _lastEndpoint = endpoint;

        try
        {
            PublishStatus(VpnConnectionStatus.Connecting, cityCode: endpoint.CityCode);

            // Any earlier tunnel is disposed before dialing, so at most one connection is held at
            // a time.
            await TeardownConnectionAsync();
            // A fresh connection starts the coordinator from a clean state and clears anything
            // left by the old tunnel.
            _reconnect.Reset();

            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct, epochToken);
            var connectionCt = connectCts.Token;

            // Endpoint unusable, or none provided at all.
            if (endpoint.Domain is null)
            {
                logger.LogWarning("No usable server endpoint provided for city {CityCode}", endpoint.CityCode);
                // Published so listeners leave the Connecting status sent above.
                if (!isReconnect) PublishStatus(VpnConnectionStatus.Disconnected, endpoint.CityCode);
                return false;
            }

            await connectivityChecker.WaitForNetworkAsync(connectionCt);

            // No persistence — the endpoint is kept in a field for in-process reconnects only.

            var connected = await TryConnectToEndpointAsync(endpoint, connectionCt, epochToken);
            if (connected) return true;

            if (!isReconnect) PublishStatus(VpnConnectionStatus.Disconnected, endpoint.CityCode);
            return false;
        }
        catch (OperationCanceledException)
        {
            // A cancelled reconnect attempt only logs — the reconnect loop or a newer epoch
            // decides what happens next.
            if (isReconnect)
            {
                logger.LogWarning("Reconnect attempt to {CityCode} ended early — {Reason}",
                    endpoint.CityCode, epochToken.IsCancellationRequested ? "superseded" : "per-attempt timeout");
            }
            else
            {
                await OnCancelled("Connection to {CityCode} was cancelled", endpoint.CityCode);
            }

            return false;
        }
        catch (Exception ex)
        {
            if (isReconnect)
            {
                logger.LogWarning(ex, "Reconnect attempt to {CityCode} failed — staying Connecting", endpoint.CityCode);
                // The status stays Connecting so FullReconnect keeps retrying; only the half-built
                // connection is dropped.
                await TeardownConnectionAsync();
                return false;
            }

            await OnFailed(ex, endpoint.CityCode, "Failed to connect to {CityCode}", endpoint.CityCode);
            return false;
        }
    }

    /// <summary>One VPN attempt against <paramref name="endpoint"/>, and its reachability check.</summary>
    private async Task<bool> TryConnectToEndpointAsync(IConnectionEndpoint endpoint,
        CancellationToken connectionCt, CancellationToken epochToken)
    {
        var cityCode = endpoint.CityCode;
        try
        {
            if (!await ConnectToEndpointAsync(endpoint, connectionCt))
            {
                await TeardownConnectionAsync();
                return false;
            }

            // Throws when the tunnel carries no traffic. The catch below then tears it down and
            // treats it as a failed attempt.
            await ConfirmTunnelReachability(cityCode, connectionCt, epochToken);

            // Handlers and the watcher start only after traffic is confirmed, so a tunnel that
            // never worked cannot start a reconnect.
            RegisterNetworkHandlers();
            WatchEngine(epochToken).SafeIgnore(logger);

            PublishStatus(VpnConnectionStatus.Connected);
            logger.LogInformation("Connected to {Server} for city {CityCode}", endpoint.Domain, cityCode);
            return true;
        }
        catch (OperationCanceledException) when (connectionCt.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "{Server} failed for city {CityCode}",
                endpoint.Domain, cityCode);
            await TeardownConnectionAsync();
            return false;
        }
    }

    /// <summary>
    /// Active reachability check behind connection establishment. A tunnel that doesn't carry
    /// traffic counts as a failed connection.
    /// </summary>
    private async Task ConfirmTunnelReachability(string cityCode,
        CancellationToken connectionCt, CancellationToken epochToken)
    {
        var connection = _currentConnection
            ?? throw new InvalidOperationException($"No connection to confirm reachability for {cityCode}");

        // The probe is bound to the epoch, not directly to the connect attempt: when the attempt
        // token fires, the probe still gets whatever is left of the reachability floor.
        using var checkCts = CancellationTokenSource.CreateLinkedTokenSource(epochToken);
        var startedTicks = Environment.TickCount64;
        // If the attempt token fires before the probe ends, the probe keeps the rest of the floor
        // from the start: cancelled 300 ms in, it gets about 700 ms more; cancelled after 1 s or
        // later, it stops at once.
        using var unregister = connectionCt.Register(() =>
        {
            var remaining = PostConnectReachabilityFloor
                            - TimeSpan.FromMilliseconds(Environment.TickCount64 - startedTicks);
            // A negative TimeSpan other than infinite is rejected by CancelAfter, so the remainder
            // is clamped to zero.
            checkCts.CancelAfter(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);
        });

        try
        {
            await connection.WaitUntilCarriesTraffic(checkCts.Token);
        }
        catch (OperationCanceledException) when (!epochToken.IsCancellationRequested)
        {
            // The epoch is still current, so the probe ran out of time: the tunnel is up but
            // carries no traffic.
            logger.LogInformation("Connection to {CityCode} was established, but without internet after {Elapsed}ms",
                cityCode, Environment.TickCount64 - startedTicks);
            throw;
        }
    }

    /// <summary>Teardown for an epoch that got cancelled before it could run its own.</summary>
    private async Task TeardownAbandonedEpoch(CancellationToken epochToken, string cityCode)
    {
        using var _ = await _lifecycleGate.LockAsync();

        // A newer connect already took over and cleaned up, or there is nothing to tear down.
        if (_connectionCts.Token != epochToken || _status == VpnConnectionStatus.Disconnected) return;

        await OnCancelled("Connection to {CityCode} was cancelled before it started — tearing down", cityCode);
    }

    /// <summary>
    /// Suspend the tunnel for a bounded time. A pause tears the connection down completely and
    /// keeps the endpoint only for the timer's auto-resume, which reconnects via the normal
    /// full-reconnect path once it elapses.
    /// </summary>
    public async Task Pause(TimeSpan duration, CancellationToken ct)
    {
        using (await _lifecycleGate.LockAsync(ct))
        {
            // Pausing is allowed only from a live Connected tunnel. Otherwise there is nothing to
            // suspend.
            if (_status != VpnConnectionStatus.Connected || _currentConnection is null) return;

            var cityCode = LastConnectionCityCode;
            logger.LogInformation("Pausing VPN for city {CityCode} — disconnecting the tunnel", cityCode);

            // Cancel any in-flight reconnect so it can't resurrect the connection behind the pause.
            _connectionCts.Cancel();

            // Published before the teardown: a Paused status is sent synchronously, and its
            // recipients must act while the tunnel still exists.
            PublishStatus(VpnConnectionStatus.Paused);
            await TeardownConnectionAsync();
            _pauseAutoResume.Start(duration, cityCode, OnAutoResumeElapsed);
        }
    }

    /// <summary>
    /// Auto-resume after a pause elapses. The reconnect itself runs detached, since it takes the
    /// lifecycle lock on its own.
    /// </summary>
    private async Task OnAutoResumeElapsed(CancellationToken ct)
    {
        using var _ = await _lifecycleGate.LockAsync();
        // A manual resume, a disconnect or a new connect that ran first leaves the status no
        // longer Paused, so the timer does nothing.
        if (ct.IsCancellationRequested || _status != VpnConnectionStatus.Paused) return;

        if (_lastEndpoint is null)
        {
            logger.LogWarning("Auto-resume for city {CityCode} has no stored connection state — staying paused",
                LastConnectionCityCode);
            return;
        }

        // Set under the lock before the detached reconnect starts, so FullReconnect does not see
        // Paused and stop at once.
        _status = VpnConnectionStatus.Connecting;
        // Run detached because FullReconnect takes the lifecycle gate itself, and this method
        // still holds it.
        Task.Run(() => FullReconnect(StandardMaxAttempts))
                .SafeIgnore(logger);
    }

    /// <summary>
    /// Manual resume: reconnect from the stored connection state right away instead of waiting
    /// for the timer. No-op unless actually paused.
    /// </summary>
    public async Task<bool> Resume(CancellationToken ct)
    {
        using (await _lifecycleGate.LockAsync(ct))
        {
            if (_status != VpnConnectionStatus.Paused || _lastEndpoint is null) return false;

            logger.LogInformation("Manual resume for city {CityCode} — reconnecting from stored state",
                LastConnectionCityCode);
            _pauseAutoResume.Cancel();
            _status = VpnConnectionStatus.Connecting;
        }

        // Started after the lock is released for the same reason: FullReconnect takes the gate
        // itself.
        Task.Run(() => FullReconnect(StandardMaxAttempts))
                .SafeIgnore(logger);
        return true;
    }

    public async Task Disconnect()
    {
        // Before taking the lifecycle lock, so an in-flight connect/reconnect releases it quickly.
        _connectionCts.Cancel();

        using var _ = await _lifecycleGate.LockAsync();

        // Published again even when already disconnected, so callers always get a final
        // Disconnected status.
        if (_status == VpnConnectionStatus.Disconnected)
        {
            PublishStatus(VpnConnectionStatus.Disconnected);
            return;
        }

        logger.LogInformation("Disconnecting Wintun VPN (city: {CityCode})", LastConnectionCityCode);

        PublishStatus(VpnConnectionStatus.Disconnecting);

        // Restore routing BEFORE tearing down the tunnel
        if (_currentConnection is { } teardownConnection)
            await teardownConnection.PrepareForFinalTeardown();

        await TeardownConnectionAsync();
        PublishStatus(VpnConnectionStatus.Disconnected);
        logger.LogInformation("Wintun VPN disconnected");
    }

    /// <summary>
    /// Silent teardown. Status goes straight to Disconnected without publishing
    /// <see cref="VpnConnectionStatus.Disconnecting"/> or <see cref="VpnConnectionStatus.Disconnected"/>;
    /// a <see cref="TunnelTornDownMessage"/> is sent instead.
    /// </summary>
    public async Task TearDownTunnel()
    {
        // Cancel any in-flight connect/reconnect before waiting for the lock.
        _connectionCts.Cancel();
        // Read after Cancel, so this is the fresh token. A connect that starts later replaces it,
        // and the check below then skips the teardown.
        var epochToken = _connectionCts.Token;

        using var _ = await _lifecycleGate.LockAsync();

        // A newer connect already took over: its tunnel is not this method's to tear down.
        if (_connectionCts.Token != epochToken || _status == VpnConnectionStatus.Disconnected) return;

        logger.LogInformation("Silent teardown of Wintun VPN (city: {CityCode})", LastConnectionCityCode);
        await TeardownConnectionAsync();
        // Set without publishing. Listeners see only the TunnelTornDownMessage.
        _status = VpnConnectionStatus.Disconnected;

        // Only sent on this path, so waiters are released by this teardown and no other.
        messenger.Send(new TunnelTornDownMessage());
        logger.LogInformation("Wintun VPN torn down silently");
    }

    // ─── INTERNAL HELPERS ─────────────────────────────────────────────────────

    /// <summary>Creates, connects and adopts one connection.</summary>
    /// <returns><c>true</c> on success; failures surface as exceptions.</returns>
    private async Task<bool> ConnectToEndpointAsync(IConnectionEndpoint endpoint,
        CancellationToken ct)
    {
        _currentConnection = await endpoint.Connect(ct);

        logger.LogInformation("VPN connected to {Server} (city: {CityCode})", endpoint.Domain, endpoint.CityCode);
        return true;
    }

    private async Task TeardownConnectionAsync()
    {
        // Cancelled on every teardown, so a pause timer cannot resume a connection that was torn
        // down for another reason. Pause starts its timer again after its own teardown.
        _pauseAutoResume.Cancel();
        // Done while _currentConnection is still set, so the connection's ReconnectRequested
        // handler is removed too.
        UnregisterNetworkHandlers();

        if (_currentConnection is not { } connection) return;

        // Cleared before disposing, so RequestReconnect and WatchEngine see no connection while
        // the dispose is still running.
        _currentConnection = null;
        try
        {
            await connection.DisposeAsync();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "VPN connection DisposeAsync threw during teardown");
        }
    }

    // ─── ENGINE-DIED WATCHER ──────────────────────────────────────────────────

    /// <summary>
    /// Watches for VPN engine failure or server-initiated disconnect.
    /// Runs until cancelled or until the connection is gone.
    /// </summary>
    private async Task WatchEngine(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var connection = _currentConnection;
                // The watcher ends once the connection is gone. A new connection starts its own
                // watcher.
                if (connection is null) return;

                // Snapshot the signals once per iteration. A connection that doesn't implement
                // IServerDisconnectReporting has no server-disconnect signal.
                var engineDiedTask = connection.EngineDied;
                var serverDisconnectedTask = (connection as IServerDisconnectReporting)?.ServerInitiatedDisconnect;

                // Wait for engine death, an optional server-initiated disconnect, OR cancellation.
                var delayTask = Task.Delay(Timeout.Infinite, ct);
                var completedTask = serverDisconnectedTask is null
                    ? await Task.WhenAny(engineDiedTask, delayTask)
                    : await Task.WhenAny(engineDiedTask, serverDisconnectedTask, delayTask);

                // Only the delay task can be left here, which means the token was cancelled.
                if (completedTask != engineDiedTask && completedTask != serverDisconnectedTask) return; // cancelled

                // Engine death only matters if we're actively connected.
                if (_status != VpnConnectionStatus.Connected)
                {
                    // Debounce: an already-signalled task would otherwise spin this loop.
                    await Task.Delay(TimeSpan.FromSeconds(1), ct);
                    continue;
                }

                if (completedTask == serverDisconnectedTask)
                {
                    // Server-initiated disconnect: disconnect without reconnecting.
                    // Done under the lifecycle lock and only while still Connected, so a
                    // reconnect that raced ahead isn't torn down.
                    using (await _lifecycleGate.LockAsync(ct))
                    {
                        // Checked again under the lock. A reconnect may have replaced the
                        // connection while this loop waited for the gate.
                        if (_status != VpnConnectionStatus.Connected) continue;

                        await OnCancelled("Server closed the VPN connection — disconnecting");
                    }
                    return;
                }

                // --- Fallback reconnect: transport dead while status still shows Connected.
                logger.LogWarning("Tunnel is gone — starting fallback reconnect");
                // Awaited inside the loop, so the next round watches whatever connection the
                // reconnect left behind.
                await _reconnect.RunAsync(ReconnectReason.TransportDead, Reconnect, ct);
            }
        }
        catch (OperationCanceledException) { /* normal shutdown */ }
        catch (Exception ex)
        {
            logger.LogError(ex, "WatchEngineAsync threw unexpectedly");
        }
    }

    // ─── NETWORK CHANGE DETECTION ─────────────────────────────────────────────

    private void RegisterNetworkHandlers()
    {
        // Removed before being added again elsewhere, so teardown keeps each handler to a single
        // subscription.
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        systemPowerMonitor.ResumedSuspend   += OnResumedSuspend;

        // The connection itself can ask for a reconnect.
        if (_currentConnection is { } connection)
            connection.ReconnectRequested += OnConnectionReconnectRequested;
    }

    private void UnregisterNetworkHandlers()
    {
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        systemPowerMonitor.ResumedSuspend   -= OnResumedSuspend;

        if (_currentConnection is { } connection)
            connection.ReconnectRequested -= OnConnectionReconnectRequested;
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e) =>
        RequestReconnect(ReconnectReason.NetworkChanged);

    private void OnResumedSuspend(object? sender, EventArgs e) =>
        RequestReconnect(ReconnectReason.SystemResumed);

    private void OnConnectionReconnectRequested(object? sender, ReconnectReason reason) =>
        RequestReconnect(reason);

    private void RequestReconnect(ReconnectReason reason)
    {
        // A paused tunnel has nothing to recover — the auto-resume timer owns bringing it back.
        // Without a live connection there is nothing to reconnect either.
        if (_currentConnection is null ||
            _status == VpnConnectionStatus.Paused) return;

        // Bound to the current epoch, so a later connect or disconnect cancels the requested
        // reconnect.
        _reconnect.Request(reason, Reconnect, _connectionCts.Token);
    }

    // ─── RECONNECT LOGIC ──────────────────────────────────────────────────────

    /// <summary>
    /// Reconnect entry point for the <see cref="ReconnectCoordinator"/>. Tries an in-place redial
    /// first; if that isn't possible, falls back to a full reconnect.
    /// </summary>
    private async Task Reconnect(ReconnectReason reason, CancellationToken ct)
    {
        if (await TryReconnectInPlace(reason, ct)) return;

        // Recovery after internet loss gets a few more attempts than other reasons.
        var maxAttempts = reason == ReconnectReason.InternetLost
            ? InternetLostMaxAttempts
            : StandardMaxAttempts;
        await FullReconnect(maxAttempts);
    }

    /// <summary>
    /// Attempts an in-place redial for <paramref name="reason"/>. Returns
    /// <c>true</c> when handled here (nothing to do, or redial succeeded); <c>false</c> when the
    /// caller must fall back to a full reconnect.
    /// </summary>
    private async Task<bool> TryReconnectInPlace(ReconnectReason reason, CancellationToken ct)
    {
        using var lockHandle = await _lifecycleGate.LockAsync(ct);

        // Re-checked under the lock: a full reconnect (or teardown) that won the lock first may
        // already have recovered or abandoned the connection while we waited.
        if (_status != VpnConnectionStatus.Connected || _currentConnection is not { } connection)
            return true;

        // A network change redials without forcing; every other reason forces the redial.
        var force = reason != ReconnectReason.NetworkChanged;
        logger.LogInformation("Reconnecting ({Reason}, force={Force})", reason, force);

        var physicalIpBefore = connection.Descriptor.PhysicalIpV4;
        var outcome = await connection.TryReconnectInPlace(reason, force, ct);
        if (outcome == ReconnectOutcome.Settled)
        {
            // A recovery onto a different physical network never changes the connection state,
            // so announce the new physical IP explicitly.
            var physicalIpAfter = connection.Descriptor.PhysicalIpV4;
            if (physicalIpAfter != physicalIpBefore)
            {
                messenger.Send(new PhysicalIpChangedMessage
                {
                    PhysicalIpV4 = physicalIpAfter,
                    TunnelAdapterLuid = connection.Descriptor.TunnelAdapterLuid
                });
            }

            return true;
        }

        // In-place redial not possible; the full reconnect tears the connection down and
        // establishes a fresh one.
        logger.LogInformation("In-place reconnect not possible ({Reason}) — full reconnect", reason);
        // Cleared before returning false, so the coordinator's state does not carry into the full
        // reconnect.
        _reconnect.Reset();
        return false;
    }


    /// <summary>
    /// Full reconnection flow. Starts a new epoch (cancelling any previous one) and reconnects
    /// to the last endpoint, with a capped number of attempts.
    /// </summary>
    private async Task FullReconnect(int maxAttempts)
    {
        // Read without the lock. FullReconnect checks again under the gate before it acts.
        var endpoint = _lastEndpoint;
        if (endpoint is null) return;

        // A full reconnect takes a new epoch and retires the previous one. A connect, pause or
        // disconnect that starts later cancels this epoch and ends the loop.
        var epochToken = _connectionCts.CancelAndGetFreshToken();
        var attempt = 0;

        while (!epochToken.IsCancellationRequested)
        {
            attempt++;
            logger.LogInformation("Full reconnect attempt {Attempt}/{Max} (city: {CityCode})",
                attempt, maxAttempts, endpoint.CityCode);

            var attemptStartedTicks = Environment.TickCount64;
            // Each attempt gets its own 5 second timeout linked to the epoch. A timeout ends only
            // this attempt; cancelling the epoch ends the whole loop.
            using (var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(epochToken))
            {
                attemptCts.CancelAfter(ReconnectAttemptTimeout);

                try
                {
                    using (await _lifecycleGate.LockAsync(attemptCts.Token))
                    {
                        // Another connect/disconnect/pause superseded us while we waited for
                        // the lock — do nothing.
                        if (_connectionCts.Token != epochToken ||
                            _status is VpnConnectionStatus.Disconnected or VpnConnectionStatus.Paused) return;

                        // isReconnect: a failure keeps the background loop alive.
                        if (await ConnectCore(endpoint, epochToken, attemptCts.Token, isReconnect: true)) return;
                    }
                }
                catch (OperationCanceledException) when (epochToken.IsCancellationRequested)
                {
                    return; // superseded or disconnected externally
                }
                catch (OperationCanceledException)
                {
                    // Only this attempt timed out. Keep retrying.
                    logger.LogWarning("Full reconnect attempt {Attempt}/{Max} timed out waiting for the lifecycle lock",
                        attempt, maxAttempts);
                }
            }

            // An attempt that spanned a system suspend says nothing about the server —
            // restart the attempt budget.
            if (IsSuspendedElapsed(attemptStartedTicks))
            {
                logger.LogInformation("Reconnect attempt spanned a suspend — restarting the {Max}-attempt budget",
                    maxAttempts);
                attempt = 0;
                continue;
            }

            // With maxAttempts of 3 the loop makes attempts 1, 2 and 3, waits 500 ms between them
            // and gives up after the third. There is no backoff after the last attempt.
            if (attempt >= maxAttempts) break;
            var backoffStartedTicks = Environment.TickCount64;
            try { await Task.Delay(ReconnectRetryBackoff, epochToken); }
            catch (OperationCanceledException) { return; }

            // Same for a backoff that spanned a suspend.
            if (IsSuspendedElapsed(backoffStartedTicks))
            {
                logger.LogInformation("Reconnect backoff spanned a suspend — restarting the {Max}-attempt budget",
                    maxAttempts);
                attempt = 0;
            }
        }

        // Reached only after the budget is used up. GiveUpReconnecting returns early if the epoch
        // was cancelled in the meantime.
        await GiveUpReconnecting(epochToken, endpoint.CityCode, maxAttempts);
    }

    /// <summary>
    /// The comparison is strict. Exactly 30000 ms elapsed does not count as a suspend, 30001 ms
    /// does.
    /// </summary>
    internal static bool IsSuspendedElapsed(long startedTicks) =>
        Environment.TickCount64 - startedTicks > (long)SuspendedIterationThreshold.TotalMilliseconds;

    /// <summary>
    /// Give-up path. Checks plain HTTP reachability to tell "no internet" apart from
    /// "VPN server unreachable", then tears down and publishes the matching error.
    /// </summary>
    private async Task GiveUpReconnecting(CancellationToken epochToken, string cityCode, int maxAttempts)
    {
        // Only the current epoch's exhausted retries escalate.
        if (epochToken.IsCancellationRequested) return;

        // Taken without a token so the give-up path always runs to the end. The epoch is checked
        // again once the lock is held.
        using var lockHandle = await _lifecycleGate.LockAsync();

        // Something may have superseded us between the loop ending and taking the lock.
        if (_connectionCts.Token != epochToken) return;

        // Not cancellable: the check must not be aborted by a teardown and misreport the result.
        var hasInternet = await connectivityChecker.CheckHttpReachabilityInParallelAsync(CancellationToken.None);
        VpnError vpnError;
        string detail;
        if (!hasInternet)
        {
            vpnError = VpnError.NoInternet;
            detail = "No internet connection";
        }
        else
        {
            detail = $"Couldn't establish a connection to the VPN server after {maxAttempts} attempts";
            vpnError = VpnError.Failed;
        }

        logger.LogWarning("Reconnect to {CityCode} failed after {Max} attempts (hasInternet={HasInternet}) — disconnecting",
            cityCode, maxAttempts, hasInternet);

        await TeardownConnectionAsync();
        PublishError(vpnError, detail, cityCode);
    }

    // ─── CANCEL / FAIL ─────────────────────────────────────────────────────────
    private async Task OnCancelled(string message, params object?[] args)
    {
        logger.LogInformation(message, args);
        await TeardownConnectionAsync();
        PublishStatus(VpnConnectionStatus.Disconnected);
    }

    private async Task OnFailed(Exception? ex, string cityCode, string message, params object?[] args)
    {
        if (ex is null)
            logger.LogWarning(message, args);
        else
            logger.LogError(ex, message, args);

        await TeardownConnectionAsync();
        PublishError(VpnError.Failed, ex?.Message ?? message, cityCode);
    }

    // ─── STATUS PUBLISHING ────────────────────────────────────────────────────

    private void PublishError(VpnError error, string message, string? cityCode) =>
        PublishStatus(VpnConnectionStatus.Disconnected, cityCode, error, message);

    private void PublishStatus(
        VpnConnectionStatus status,
        string? cityCode = null,
        VpnError? error = null,
        string? errorDetail = null)
    {
        _status = status;
        var descriptor = _currentConnection?.Descriptor;
        // Physical IP and adapter LUID are sent only for Connected and Paused. Every other status
        // reports them as 0.
        var identity = status is VpnConnectionStatus.Connected or VpnConnectionStatus.Paused
            ? descriptor
            : null;

        var message = new ConnectionStateChangedMessage
        {
            CityCode          = cityCode ?? LastConnectionCityCode,
            Status            = status,
            ServerIpAddress   = descriptor?.ServerIp,
            PhysicalIpV4      = identity?.PhysicalIpV4 ?? 0,
            TunnelAdapterLuid = identity?.TunnelAdapterLuid ?? 0,
            Error             = error,
            ErrorDetail       = errorDetail,
        };

        // A pause is delivered synchronously so its recipients handle it before the tunnel
        // teardown that follows; every other status goes out on a background thread.
        if (status == VpnConnectionStatus.Paused)
        {
            messenger.Send(message);
        }
        else
        {
            messenger.SendOnBackgroundThread(message);
        }
    }
}
