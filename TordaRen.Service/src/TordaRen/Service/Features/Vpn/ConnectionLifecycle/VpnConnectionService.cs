using System.Net;
using System.Net.NetworkInformation;
using TordaRen.Common;
using TordaRen.Common.Concurrency;
using TordaRen.Common.Extensions;
using TordaRen.Common.Network;
using TordaRen.Common.PowerEvents;
using TordaRen.Core.Extensions;
using TordaRen.Lifecycle.Events;
using TordaRen.Rpc.Contract.Entities.Connection;
using TordaRen.Rpc.Contract.Enums;
using TordaRen.Service.Features.Settings;
using TordaRen.Service.Features.SplitTunneling.PerRoute;
using TordaRen.Service.Features.Vpn.ConnectionLifecycle.Reconnect;
using TordaRen.Service.Features.Vpn.SharedEvents;
using TordaRen.Service.Infrastructure;
using TordaRen.Tunnel;
using TordaRen.Wintun;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace TordaRen.Service.Features.Vpn.ConnectionLifecycle;

/// <summary>
/// Orchestrates the VPN connection lifecycle: connect, disconnect, pause, resume and reconnect.
/// Subscribes to network address changes, resume from suspend, transport reconnect requests and
/// adapter failures for automatic recovery.
///
/// Liveness monitoring:
/// - <see cref="WatchEngine"/> waits on BOTH the <c>EngineDied</c> task (transport
///   failure — proceeds to reconnect) AND the <c>ServerInitiatedDisconnect</c>
///   task (server-driven teardown — immediate disconnect). The watcher loops back after each
///   reconnect instead of exiting.
/// </summary>
internal sealed class VpnConnectionService(
    IMessenger messenger,
    ITunnelEngine tunnelEngine,
    IWintunAdapterManager adapterManager,
    ISystemPowerMonitor systemPowerMonitor,
    IServiceSettingManager serviceSettings,
    ISplitTunnelCoordinator splitTunnelCoordinator,
    ISplitTunnelFullTunnelRouteSync fullTunnelRouteController,
    IWintunVpnConnectionFactory connectionFactory,
    ITcpSessionTerminator tcpSessions,
    IInternetConnectivityChecker connectivityChecker,
    ILogger<VpnConnectionService> logger)
	: IVpnConnectionService
	, IAfterStartup
	, IBeforeShutdown
{
    /// <summary>
    /// How often the auto-resume watcher polls the stored deadline. Coarse enough for
    /// negligible CPU, fine enough that the tunnel comes back within a second of the deadline.
    /// </summary>
    private static readonly TimeSpan AutoResumePollInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Cap on a single attempt of the full-reconnect loop. Bounding hung attempts is what lets
    /// the loop actually exhaust <c>MaxReconnectAttempts</c> and reach
    /// <see cref="GiveUpReconnecting"/>.
    /// </summary>
    private static readonly TimeSpan ReconnectAttemptTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Pause between failed reconnect attempts.</summary>
    private static readonly TimeSpan ReconnectRetryBackoff = TimeSpan.FromMilliseconds(500);

	/// <summary>
	/// Gap between the start and the end of a reconnect step above which the host is treated as
	/// having just resumed from suspend. 30 s sits far above any real attempt and far below any
	/// genuine sleep.
	/// </summary>
	private static readonly TimeSpan SuspendedIterationThreshold = TimeSpan.FromSeconds(30);

	/// <summary>
	/// Minimum time the post-connect reachability confirmation waits for network connectivity
	/// before the attempt is treated as connected without internet.
	/// </summary>
	private static readonly TimeSpan PostConnectReachabilityFloor = TimeSpan.FromSeconds(1);

	/// <summary>
	/// Serializes connect, disconnect, pause, resume and reconnect operations.
	/// </summary>
	private readonly AsyncLock _lifecycleGate = new();

	/// <summary>
	/// Owns the debounce and attempt policy for MOBIKE-style reconnects. It is reset on every fresh
	/// connect and before falling back to a full reconnect, so stale attempt counts never carry
	/// over.
	/// </summary>
	private readonly ReconnectCoordinator _reconnect = new ReconnectCoordinator(logger, connectivityChecker);

	/// <summary>
	/// Cancels the pending auto-resume timer. Re-armed on every pause and cancelled on teardown
	/// and manual resume, so a stale auto-resume can't fire later.
	/// </summary>
	private readonly ExclusiveTokenSource _pauseAutoResumeCts = new();

	/// <summary>
	/// Budget for the full-reconnect loop. With a 5 s per-attempt cap and a 500 ms backoff, three
	/// failed attempts give up after about 16 s of awake time.
	/// </summary>
	private const int MaxReconnectAttempts = 3;
	/// <summary>
	/// Epoch source. Each connect or full reconnect takes a fresh token and cancels the previous
	/// one. Comparing the current token against a captured one is how queued operations detect that
	/// they were superseded.
	/// </summary>
	private readonly ExclusiveTokenSource _connectionCts = new();
	/// <summary>
	/// Volatile because event handlers and the engine watcher read it outside the lifecycle gate.
	/// Writes happen under the gate except where callers fire before acquiring it.
	/// </summary>
	private volatile VpnConnectionStatus _status = VpnConnectionStatus.Disconnected;

	/// <summary>
	/// Stored connection state — reused by <see cref="ReconnectFromStoredState"/>
	/// after a pause or failure disposed the actual transport.
	/// </summary>
	private volatile WintunConnectionState? _connectionState;

	/// <summary>
	/// Non-null only while a transport exists. Network and adapter handlers use it as an "is there
	/// anything to recover" check.
	/// </summary>
	private volatile IWintunVpnConnection? _currentConnection;
	public string? LastConnectionCityCode => _connectionState?.CityCode;

	public Task OnAfterStartup()
	{
		// First publication of the state every subscriber defaults to.
		PublishStatus(_status);
		return Task.CompletedTask;
	}

	public async Task OnBeforeShutdown()
	{
		await Disconnect();
	}

	public VpnConnectionState GetCurrentConnection()
		=> new(LastConnectionCityCode, _status);

    /// <summary>
    /// Taking and immediately releasing the gate returns only after every operation queued before
    /// this call has finished.
    /// </summary>
    public async Task WaitUntilSettled()
    {
        using (await _lifecycleGate.LockAsync())
        {
        }
    }
		public async Task<bool> Connect(VpnConnectionRequest request, CancellationToken ct)
		{
			// A fresh epoch supersedes any earlier attempt — including one still
			// waiting on the lifecycle gate.
			var epochToken = _connectionCts.CancelAndGetFreshToken();

			// Declared outside the try so the wait for the gate can be cancelled separately from
			// the connect itself.
			IDisposable @lock;
			try
			{
				@lock = await _lifecycleGate.LockAsync(ct);
			}
			catch (OperationCanceledException)
			{
				// The caller gave up while this attempt waited on the gate. Reconcile in a
				// detached cleanup that tears down only what still belongs to this epoch.
				TeardownAbandonedEpoch(epochToken, request.CityCode).SafeIgnore(logger);
				// Rethrown so the caller sees its own cancellation; cleanup continues in the
				// background under the gate.
				throw;
			}

			using var _ = @lock;

			return await ConnectCore(request, epochToken, ct);
		}

		/// <summary>
		/// Connects under the caller's epoch token and applies that attempt's own
		/// outcome policy — the single place both entry points converge. Fresh
		/// attempts (<c>isReconnect: false</c>) fall back to Disconnected on failure;
		/// the full-reconnect loop decides the next step itself.
		/// </summary>
		private async Task<bool> ConnectCore(VpnConnectionRequest request, CancellationToken epochToken, CancellationToken ct, bool isReconnect = false)
		{
		// Only the first server is tried. An empty or null list fails the attempt below without
		// touching the network.
		var endpoint = request.Servers?.FirstOrDefault();
		var credentials = new NetworkCredential(request.UserName, request.Password);

		try
		{
			PublishStatus(VpnConnectionStatus.Connecting, request.CityCode);
			// Any previous tunnel is torn down before the new one is built. Two live connections
			// would fight over the adapter and routes.
			await TeardownConnectionAsync();
			// A new tunnel starts with a clean reconnect history, so counts from the old tunnel
			// can't shorten its budget.
			_reconnect.Reset();

			// Link in the caller's ct so the whole connect aborts when the caller gives up,
			// and the epoch token so a superseding attempt aborts this one.
			using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct, epochToken);
			var connectionCt = connectCts.Token;

				if (endpoint is null)
				{
					logger.LogWarning("No ASA endpoint provided for city {CityCode}", request.CityCode);
                    // During a reconnect the status deliberately stays Connecting. The
                    // full-reconnect loop owns the Disconnected transition through
                    // GiveUpReconnecting.
                    if (!isReconnect)
                    {
                        _status = VpnConnectionStatus.Disconnected;
                        PublishError(VpnError.ConnectionFailed, "No VPN server available", request.CityCode);
                    }
					return false;
				}

				// Cold start without physical internet waits here until a working path appears.
				await connectivityChecker.WaitForNetworkAsync(connectionCt);

				var connected = await TryConnectToEndpointAsync(request.CityCode, credentials, endpoint, connectionCt, epochToken);
				if (connected)
					return true;

                if (!isReconnect)
                {
                    _status = VpnConnectionStatus.Disconnected;
                    PublishError(VpnError.ConnectionFailed, "Couldn't establish a connection to the VPN server", request.CityCode);
                }

                return false;
            }
		catch (OperationCanceledException)
		{
			// Both a superseding epoch and the 5 s per-attempt deadline arrive here. The log
			// distinguishes them by checking the epoch token.
			if (isReconnect)
			{
				// A reconnect abort is never a user cancel: the full-reconnect loop
				// drives further attempts, so it gets a plain failure result.
				logger.LogWarning("Reconnect attempt to {CityCode} ended early — {Reason}",
					request.CityCode,
					epochToken.IsCancellationRequested ? "superseded" : "per-attempt timeout");
				return false;
			}
			await OnCancelled("Connection to {CityCode} was cancelled", request.CityCode);
			return false;
		}
		catch (Exception ex) when (isReconnect)
		{
			// The reconnect loop must not see an exception: after the final attempt it has to
			// give up and show the user the failure.
			logger.LogWarning(ex, "Reconnect attempt to {CityCode} failed — staying Connecting", request.CityCode);
			// Half-built native state is released before the next attempt, which tears down again
			// anyway. A second teardown with no connection only detaches handlers.
			await TeardownConnectionAsync();
				return false;
			}
			catch (Exception ex)
			{
				await OnFailed(ex, request.CityCode, "Failed to connect to {CityCode}", request.CityCode);
				return false;
			}
	}

	/// <summary>
	/// Runs the complete per-ASA attempt — connect, post-connect reachability confirmation,
	/// handler registration, engine watcher, state publication — and converts every failure
	/// mode of that ASA into <c>false</c>, leaving the caller to decide the next step.
	/// </summary>
	private async Task<bool> TryConnectToEndpointAsync(
		string cityCode,
		NetworkCredential credentials,
		AsaInfo endpoint,
		CancellationToken connectionCt,
		CancellationToken epochToken)
	{
		try
		{
			var connected = await ConnectToEndpointAsync(cityCode, credentials, endpoint.Domain, connectionCt);
			if (!connected)
			{
				await TeardownConnectionAsync();
				return false;
			}

			// Post-connect reachability gate: wait until the network is usable before
			// reporting Connected.
			await ConfirmTunnelReachability(cityCode, connectionCt, epochToken);

			// Handlers are attached only after reachability is confirmed. Network events during
			// the connect itself therefore can't trigger a reconnect of a tunnel that isn't
			// established yet.
			RegisterNetworkHandlers();
			// The watcher is bound to the epoch token, so a superseding connect or a disconnect
			// stops it. It is not bound to the per-attempt token, which is disposed when this
			// attempt returns.
			WatchEngine(epochToken).SafeIgnore(logger);

			PublishStatus(VpnConnectionStatus.Connected);
			logger.LogInformation("Connected to ASA {Ip} for city {CityCode}", endpoint.Ip, cityCode);
			return true;
		}
		catch (OperationCanceledException) when (connectionCt.IsCancellationRequested)
		{
			// A cancellation of the attempt is rethrown so the caller classifies it.
			throw;
		}
		catch (Exception ex)
		{
			// Anything thrown mid-attempt is logged and turned into a failed attempt
			// after tearing the half-built connection down.
			logger.LogWarning(ex, "ASA {Ip} failed for city {CityCode}", endpoint.Ip, cityCode);
			await TeardownConnectionAsync();
			return false;
		}
	}

	/// <summary>
	/// Post-connect reachability confirmation: waits for network connectivity. When that wait is
	/// cancelled by anything but a superseding epoch before <see cref="PostConnectReachabilityFloor"/>
	/// elapsed, the remaining time is given as a top-up wait bounded only by the epoch. If no
	/// connectivity appears, the cancellation is rethrown.
	/// </summary>
	private async Task ConfirmTunnelReachability(
		string cityCode,
		CancellationToken connectionCt,
		CancellationToken epochToken)
	{
		// The monotonic clock measures time spent waiting and cannot be skewed by a system clock step.
		var startedTicks = Environment.TickCount64;

		try
		{
			await connectivityChecker.WaitForNetworkAsync(connectionCt);
		}
		catch (OperationCanceledException) when (!epochToken.IsCancellationRequested)
		{
			// Not superseded: give short waits the rest of the floor before rethrowing.
			var topUp = PostConnectReachabilityFloor - TimeSpan.FromMilliseconds(Environment.TickCount64 - startedTicks);
			if (topUp <= TimeSpan.Zero)
			{
				LogConnectedWithoutInternet(cityCode);
				throw;
			}

			// Linked only to the epoch, not to the caller's token that just fired. A superseding
			// attempt still aborts the top-up.
			using var topUpCts = CancellationTokenSource.CreateLinkedTokenSource(epochToken);
			topUpCts.CancelAfter(topUp);
			try
			{
				await connectivityChecker.WaitForNetworkAsync(topUpCts.Token);
				return;
			}
			catch (OperationCanceledException) when (!epochToken.IsCancellationRequested)
			{
				LogConnectedWithoutInternet(cityCode);
				throw;
			}
		}
	}

	private void LogConnectedWithoutInternet(string cityCode)
	{
		logger.LogInformation(
			"Connection to {CityCode} was established, but without internet",
			cityCode);
	}

	/// <summary>
	/// Reconciles an attempt whose caller gave up while it was still queued on the lifecycle
	/// gate. Acquires the gate as detached cleanup and tears the current connection down only
	/// when the abandoned epoch still owns the lifecycle and the state is not already
	/// <c>Disconnected</c>. A newer epoch is never touched.
	/// </summary>
	private async Task TeardownAbandonedEpoch(CancellationToken epochToken, string cityCode)
	{
		using var _ = await _lifecycleGate.LockAsync();

		// Token equality identifies the epoch. Any Connect that started after this one has
		// replaced the source's token, so this cleanup yields to it.
		if (_connectionCts.Token != epochToken || _status == VpnConnectionStatus.Disconnected)
		{
			// A newer epoch owns the lifecycle, or nothing is left to tear down.
			return;
		}

		await OnCancelled("Connection to {CityCode} was cancelled before it started — tearing down", cityCode);
	}

	public async Task Pause(TimeSpan duration, CancellationToken ct)
	{
		using var _ = await _lifecycleGate.LockAsync(ct);

		if (_status != VpnConnectionStatus.Connected || _currentConnection is null)
			return;

		var cityCode = LastConnectionCityCode;

		logger.LogInformation("Pausing VPN for city {CityCode} — disconnecting the tunnel", cityCode);

		// Cancel any in-flight reconnect so a stale Connect() loop can't race the pause.
		_connectionCts.Cancel();

		// Flip status and notify subscribers BEFORE tearing down native resources.
		PublishStatus(VpnConnectionStatus.VpnPaused);
		await TeardownConnectionAsync();

		// Re-arm the resume timer only after the pause is fully committed. A stale auto-resume
		// from a prior pause has its token cancelled first, so two timers can never coexist.
		var autoResumeCt = _pauseAutoResumeCts.CancelAndGetFreshToken();
		ScheduleAutoResume(duration, cityCode, autoResumeCt).SafeIgnore(logger);
	}

	/// <summary>
	/// Resumes the VPN once the pause duration elapses. Polls a wall-clock deadline in
	/// short steps instead of sleeping to it in one delay, so time spent in standby counts
	/// toward the pause.
	/// </summary>
	private async Task ScheduleAutoResume(TimeSpan duration, string cityCode, CancellationToken ct)
	{
		// A wall-clock deadline is used because, unlike a single long delay, it includes time the
		// machine spent asleep. Example: pausing for 10 min and sleeping for 15 min resumes on the
		// first poll after wake.
		var deadlineUtc = DateTime.UtcNow + duration;

		try
		{
			TimeSpan interval;
			while ((interval = deadlineUtc - DateTime.UtcNow) > TimeSpan.Zero)
			{
				// Example: 2.4 s left gives delays of 1 s, 1 s, then 0.4 s, so the final step
				// lands on the deadline instead of overshooting it.
				var step = interval < AutoResumePollInterval ? interval : AutoResumePollInterval;

				await Task.Delay(step, ct).ConfigureAwait(false);
			}
		}
		catch (OperationCanceledException)
		{
			return;
		}

		logger.LogInformation("Pause duration elapsed for city {CityCode} — auto-resuming", cityCode);

		using var _ = await _lifecycleGate.LockAsync();

		// User or watchdog may have already resumed.
		if (ct.IsCancellationRequested || _status != VpnConnectionStatus.VpnPaused)
			return;

		if (_connectionState is null)
		{
			logger.LogWarning("Auto-resume for city {CityCode} has no stored connection state — staying paused", cityCode);
			return;
		}

		// Started on another task because ReconnectFromStoredState takes the lifecycle gate
		// itself. Awaiting it here, while the gate is held, would deadlock.
		_ = Task.Run(ReconnectFromStoredState);
	}

	public async Task<bool> Resume(CancellationToken ct)
	{
		// The gate is released before the reconnect starts, because ReconnectFromStoredState must
		// acquire it on its own.
		using (await _lifecycleGate.LockAsync(ct))
		{
			if (_status != VpnConnectionStatus.VpnPaused || _connectionState is null)
				return false;

			logger.LogInformation("Manual resume for city {CityCode} — reconnecting from stored state", LastConnectionCityCode);

			// Invalidate any pending auto-resume; otherwise it would try to reconnect after we've already done so.
			_pauseAutoResumeCts.Cancel();
		}

		// Fire-and-forget so the IPC caller gets an immediate "ack" — reconnect can take a while
		// and would time out the client RPC otherwise.
		_ = Task.Run(ReconnectFromStoredState);

		return true;
	}

	public async Task Disconnect()
	{
		// Cancelled before waiting for the gate, so an in-progress connect or reconnect holding
		// the gate aborts and lets this call through.
		_connectionCts.Cancel();

		using var @lock = await _lifecycleGate.LockAsync();

		if (_status == VpnConnectionStatus.Disconnected)
		{
			// Republished even when already disconnected, so a client that missed the earlier
			// notification still converges.
			PublishStatus(VpnConnectionStatus.Disconnected);
			return;
		}

		logger.LogInformation("Disconnecting Wintun VPN (city: {CityCode})", LastConnectionCityCode);
		PublishStatus(VpnConnectionStatus.Disconnecting);

		var serverIp = _connectionState?.ServerIp;
		// Sessions are flushed while the server address is still known. A null server address is
		// passed through as null.
		tcpSessions.FlushTcpSessions(serverIp is null ? null : [serverIp]);

		await TeardownConnectionAsync();

		PublishStatus(VpnConnectionStatus.Disconnected);
		logger.LogInformation("Wintun VPN disconnected");
	}

	public async Task TearDownTunnel()
	{
		_connectionCts.Cancel();

		// Token of the epoch being dismantled: a Connect() arriving meanwhile gets a fresh
		// token, so a still-queued teardown yields instead of dismantling the new epoch.
		var epochToken = _connectionCts.Token;

		using var _ = await _lifecycleGate.LockAsync();

		if (_connectionCts.Token != epochToken || _status == VpnConnectionStatus.Disconnected)
		{
			return;
		}

		logger.LogInformation("Silent teardown of Wintun VPN (city: {CityCode})", LastConnectionCityCode);
		await TeardownConnectionAsync();
		// Set directly instead of via PublishStatus, so no user-facing status change is broadcast.
		_status = VpnConnectionStatus.Disconnected;
		// Broadcast that the tunnel is gone; no user-facing status is published here.
		messenger.Send(new TunnelTornDownMessage());
		logger.LogInformation("Wintun VPN torn down silently");
	}

	private async Task<bool> ConnectToEndpointAsync(
		string cityCode,
		NetworkCredential credentials,
		string serverDomain,
		CancellationToken ct)
	{
		// A failure surfaces as an exception, which the caller treats as connection failure.
		var state = await connectionFactory.CreateState(cityCode, serverDomain, credentials, ct);

		// Stored before the transport is created, so the state is available for a stored-state
		// reconnect even if creation throws.
		_connectionState = state;
		_currentConnection = await connectionFactory.Create(state, tunnelEngine, serviceSettings, splitTunnelCoordinator, fullTunnelRouteController, ct);

		logger.LogInformation("Wintun VPN connected to {Server} (city: {CityCode})", serverDomain, cityCode);
		return true;
	}

	private async Task TeardownConnectionAsync()
	{
		// Cancels any pending auto-resume. Every path that tears down, including a fresh connect,
		// therefore invalidates a timer from an earlier pause. Pause re-arms the timer only after
		// calling this.
		_pauseAutoResumeCts.Cancel();

		// Release split-tunnel state and detach the full-tunnel route sync before disposing
		// the connection.
		await splitTunnelCoordinator.OnVpnDisconnected();
		fullTunnelRouteController.DetachConfigurator();
		UnregisterNetworkHandlers();

		var connection = _currentConnection;
		if (connection is null)
			return;

		// Cleared before disposing, so handlers that check for a current connection stop treating
		// this one as live while it is being disposed.
		_currentConnection = null;

		try
		{
			await connection.DisposeAsync();
		}
		catch (Exception ex)
		{
			// Dispose errors are swallowed so the caller's status transition still completes.
			logger.LogWarning(ex, "WintunVpnConnection DisposeAsync threw during teardown");
		}
	}

	private async Task WatchEngine(CancellationToken ct)
	{
		try
		{
			while (!ct.IsCancellationRequested)
			{
				// Re-read the tasks each iteration: a reconnect may replace them.
				var engineDiedTask = tunnelEngine.EngineDied;
				var serverDisconnectedTask = tunnelEngine.ServerInitiatedDisconnect;

				// The infinite delay exists only to make the epoch token end the wait. WhenAny
				// itself does not throw on cancellation.
				var winner = await Task.WhenAny(
					engineDiedTask,
					serverDisconnectedTask,
					Task.Delay(Timeout.Infinite, ct));

				// Neither watcher won — the outer host cancelled us. Exit cleanly.
				if (winner != engineDiedTask && winner != serverDisconnectedTask)
					return;

				// Status changed to Disconnecting/Disconnected/Paused between WhenAny
				// resuming and us acting — user/watchdog driven, nothing to do.
				if (_status != VpnConnectionStatus.Connected)
				{
					// Brief debounce so an already completed task doesn't cause a tight spin.
					await Task.Delay(TimeSpan.FromSeconds(1), ct);
					continue;
				}

				// A server-initiated disconnect is final: reconnecting would re-initiate a
				// session the server tore down. Transport death goes through the reconnect
				// coordinator.
				if (winner == serverDisconnectedTask)
				{
					// Disconnecting requires the gate. The status check is repeated under the gate
					// because it may have changed while waiting.
					using (await _lifecycleGate.LockAsync(ct))
					{
						if (_status != VpnConnectionStatus.Connected)
						{
							// Race: the user may have clicked Disconnect between
							// WhenAny resuming and us acquiring the gate. Let them win.
							continue;
						}

						await OnCancelled("Server closed the VPN connection — disconnecting");
						return;
					}
				}

				logger.LogWarning("Tunnel engine lost connection — starting fallback reconnect");

				// Awaited, so the watcher returns to the top only after recovery has finished and
				// then picks up the engine tasks again.
				await _reconnect.RunAsync(
					ReconnectReason.TransportDead,
					AttemptReconnectAsync,
					ct);
			}
		}
		catch (OperationCanceledException)
		{
			// Expected on Disconnect / reconnect-driven cancel.
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "WatchEngineAsync threw unexpectedly");
		}
	}

	private void RegisterNetworkHandlers()
	{
		NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
		systemPowerMonitor.ResumedSuspend += OnResumedSuspend;
		tunnelEngine.TransportReconnectRequested += OnTransportReconnectRequested;
		adapterManager.Failed += OnAdapterFailed;
	}

	private void UnregisterNetworkHandlers()
	{
		NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
		systemPowerMonitor.ResumedSuspend -= OnResumedSuspend;
		tunnelEngine.TransportReconnectRequested -= OnTransportReconnectRequested;
		adapterManager.Failed -= OnAdapterFailed;
	}

	private void OnNetworkAddressChanged(object? sender, EventArgs e)
	{
		RequestReconnect(ReconnectReason.NetworkChanged);
	}

	private void OnResumedSuspend(object? sender, EventArgs e)
	{
		RequestReconnect(ReconnectReason.SystemResumed);
	}

	private void OnTransportReconnectRequested(object? sender, EventArgs e)
	{
		RequestReconnect(ReconnectReason.TransportDead);
	}

	/// <summary>
	/// Schedules a reconnect attempt for an engine-internal reason on the reconnect coordinator.
	/// </summary>
	private void RequestReconnect(ReconnectReason reason)
	{
		// Nothing established to re-key, or a pause is deliberate — the physical
		// interface coming back must not resume a user-paused tunnel.
		if (_currentConnection is null || _status == VpnConnectionStatus.VpnPaused)
			return;

		// Tied to the current epoch, so a later connect or disconnect cancels queued attempts.
		_reconnect.Request(reason, AttemptReconnectAsync, _connectionCts.Token);
	}

	/// <summary>
	/// The coordinator's attempt callback: one MOBIKE attempt under the lifecycle gate, falling
	/// back to a fresh connect when MOBIKE isn't possible. A change that leaves the physical IP
	/// unchanged is ignored unless the strategy forces a reconnect.
	/// </summary>
	private async Task AttemptReconnectAsync(
		ReconnectReason reason, ReconnectStrategy strategy, int attempt, CancellationToken ct)
	{
		var @lock = await _lifecycleGate.LockAsync(ct);
		try
		{
			// Re-check the gate: a pause or a Connect() between the event firing and us
			// re-entering shouldn't resurrect the old tunnel.
			if (_status != VpnConnectionStatus.Connected || _currentConnection is null)
				return;

			logger.LogInformation(
				"Reconnect attempt {Attempt} ({Reason}, mobike={Mobike})", attempt, reason, strategy.UseMobike);

			if (!_currentConnection.MustReconnectToUpdateRoute(out var physicalRoute) && !strategy.ForceReconnect)
			{
				logger.LogInformation("Network change ignored — physical IP unchanged ({Ip})", physicalRoute!.Value.LocalIp);
				return;
			}

			// MOBIKE gets the new local address only when the strategy allows it and a route is
			// known. Otherwise null is passed.
			var localAddress = strategy.UseMobike && physicalRoute is { } route ? route.LocalIp : null;

			var mobikeSucceeded = await _currentConnection.ReconnectTransport(localAddress, ct);
			if (mobikeSucceeded)
			{
				PublishStatus(VpnConnectionStatus.Connected);
				logger.LogInformation("Wintun VPN reconnected via MOBIKE ({Reason}, attempt {Attempt})", reason, attempt);
				return;
			}

			// MOBIKE not possible — do a full fresh connect off the event thread.
			logger.LogInformation("MOBIKE reconnect not possible ({Reason}) — reconnecting fresh", reason);
			// The coordinator is reset before handing off, so the full-reconnect loop is not
			// limited by MOBIKE attempt history.
			_reconnect.Reset();
			// Must not be awaited: this method holds the gate, and ReconnectFromStoredState needs
			// it.
			_ = Task.Run(ReconnectFromStoredState);
		}
		finally
		{
			@lock.Dispose();
		}
	}

	/// <summary>
	/// Reconnects from the stored state after a Wintun adapter failure.
	/// </summary>
	private void OnAdapterFailed(object? sender, EventArgs e)
	{
		// No established connection — a Connect() in progress handles the failure on its own.
		if (_currentConnection is null)
			return;

		logger.LogWarning("Wintun adapter failure — reconnecting");
		_ = Task.Run(ReconnectFromStoredState);
	}

	/// <summary>
	/// Performs a full teardown and reconnect using stored connection state.
	/// Used when MOBIKE fails or network changes are unrecoverable via MOBIKE.
	/// Starts a fresh epoch first so any in-flight watcher of the old tunnel is cancelled.
	/// </summary>
	private async Task ReconnectFromStoredState()
	{
		var state = _connectionState;
		if (state is null)
			return;

		var cityCode = state.CityCode;
		var request = BuildReconnectRequest(state);
		// Cancelling the old epoch stops the old watcher and any queued reconnect attempts before
		// the loop starts.
		var epochToken = _connectionCts.CancelAndGetFreshToken();

		var attempt = 0;

		while (!epochToken.IsCancellationRequested)
		{
			attempt++;
			logger.LogInformation(
				"Full reconnect attempt {Attempt}/{Max} (city: {CityCode})",
				attempt, MaxReconnectAttempts, cityCode);

			var attemptStartedTicks = Environment.TickCount64;
			// Each attempt gets its own 5 s limit, which covers both waiting for the gate and
			// connecting. The limit is also linked to the epoch, so a supersede ends the attempt
			// immediately.
			using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(epochToken);
			attemptCts.CancelAfter(ReconnectAttemptTimeout);

			try
			{
				// Both the connect AND the lifecycle-lock wait are bounded by the per-attempt
				// timeout, so a queued Resume/Pause can't stall the loop.
				using (await _lifecycleGate.LockAsync(attemptCts.Token))
				{
					// Epoch superseded or upstream Disconnect during the wait — stop reconnecting.
					if (_connectionCts.Token != epochToken || _status == VpnConnectionStatus.Disconnected)
						return;

					if (await ConnectCore(request, epochToken, attemptCts.Token, true))
						return;
				}
			}
			catch (OperationCanceledException) when (epochToken.IsCancellationRequested)
			{
				// Superseded/disconnected mid-attempt: that path owns its own messaging.
				return;
			}
			catch (OperationCanceledException)
			{
				// The per-attempt deadline fired while waiting for the lifecycle gate.
				logger.LogWarning("Full reconnect attempt {Attempt}/{Max} timed out waiting for the lifecycle lock",
					attempt, MaxReconnectAttempts);
			}

			// A failed attempt that took far longer than any real attempt most likely spanned a
			// standby; it doesn't count against the budget.
			if (IsLikelySuspendOverlap(attemptStartedTicks))
			{
				logger.LogInformation(
					"Reconnect attempt spanned a suspend — restarting the {Max}-attempt budget",
					MaxReconnectAttempts);
				// Resetting to zero gives the loop a fresh three-attempt budget after a wake. The
				// loop then retries immediately, without backoff.
				attempt = 0;
				continue;
			}

			// Reaching here means every attempt in the budget failed without a suspend in between.
			if (attempt >= MaxReconnectAttempts)
				break;

			var backoffStartedTicks = Environment.TickCount64;

			try
			{
				await Task.Delay(ReconnectRetryBackoff, epochToken);
			}
			catch (OperationCanceledException)
			{
				return;
			}

			if (IsLikelySuspendOverlap(backoffStartedTicks))
			{
				logger.LogInformation(
					"Reconnect backoff spanned a suspend — restarting the {Max}-attempt budget",
					MaxReconnectAttempts);
				attempt = 0;
			}
		}

		await GiveUpReconnecting(epochToken, cityCode);
		return;

		static bool IsLikelySuspendOverlap(long startedTicks)
			// Environment.TickCount64 keeps counting across standby, so a gap well above any
			// real step means the host was suspended in between.
			=> Environment.TickCount64 - startedTicks > (long)SuspendedIterationThreshold.TotalMilliseconds;
	}

	private static VpnConnectionRequest BuildReconnectRequest(WintunConnectionState state)
		=> new()
		{
			CityCode = state.CityCode,
			UserName = state.Credentials.UserName,
			Password = state.Credentials.Password,
			Servers = [new AsaInfo { Domain = state.ServerDomain, Ip = state.ServerIp.ToString() }]
		};

	/// <summary>
	/// The bounded reconnect loop gave up — disconnect and tell the user, naming a missing
	/// internet connection when that's the cause. Runs only when the epoch still owns the
	/// lifecycle: a superseded epoch's teardown belongs to whatever superseded it.
	/// </summary>
	private async Task GiveUpReconnecting(CancellationToken epochToken, string cityCode)
	{
		// The check is done before taking the gate, so a superseded loop doesn't queue behind the
		// operation that replaced it.
		if (epochToken.IsCancellationRequested)
			return;

		using var _ = await _lifecycleGate.LockAsync();

		if (_connectionCts.Token != epochToken)
			return;

		// Uses CancellationToken.None because the epoch may be cancelled right after this point,
		// and the error still needs a definite cause.
		var hasInternet = await connectivityChecker.CheckReachabilityAsync(CancellationToken.None);

		var (vpnError, detail) = hasInternet
			? (VpnError.ConnectionFailed,
				$"Couldn't establish a connection to the VPN server after {MaxReconnectAttempts} attempts")
			: (VpnError.NetworkUnavailable, "No internet connection");

		logger.LogWarning(
			"Reconnect to {CityCode} failed after {Max} attempts (hasInternet={HasInternet}) — disconnecting",
			cityCode, MaxReconnectAttempts, hasInternet);

		await TeardownConnectionAsync();
		// Set directly, so the only notification sent is the error below, not a separate
		// Disconnected status.
		_status = VpnConnectionStatus.Disconnected;
		PublishError(vpnError, detail, cityCode);
	}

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
		_status = VpnConnectionStatus.Disconnected;
		PublishError(VpnError.ConnectionFailed, ex?.Message ?? message, cityCode);
	}

	private void PublishStatus(VpnConnectionStatus status, string? cityCode = null)
	{
		_status = status;

		var changed = new ConnectionStateChangedMessage
		{
			CityCode = cityCode ?? LastConnectionCityCode,
			Status = status,
			ServerIpAddress = _connectionState?.ServerIp,
			// Only meaningful while a tunnel is up or paused; zero otherwise.
			PhysicalIpV4 = status is VpnConnectionStatus.Connected or VpnConnectionStatus.VpnPaused
				? _connectionState!.PhysicalIpV4
				: 0
		};

		if (status == VpnConnectionStatus.VpnPaused)
		{
			// Delivered synchronously so subscribers see the pause before the teardown that follows.
			messenger.Send(changed);
		}
		else
		{
			// Broadcast off the connect/disconnect path so a slow subscriber can't block it
			// while the lifecycle gate is held.
			messenger.SendOnBackgroundThread(changed);
		}
	}

	private void PublishError(VpnError error, string message, string cityCode) =>
		messenger.SendOnBackgroundThread(new ConnectionErrorOccurredMessage(error, message)
		{
			CityCode = cityCode
		});
}
