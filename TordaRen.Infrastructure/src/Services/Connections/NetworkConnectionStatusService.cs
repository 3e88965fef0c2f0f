/*
 * Polls internet reachability in a background loop started after app initialization, every 3
 * seconds while reachable and every second while not, and broadcasts each change of
 * HasInternetAccess as a NetworkConnectionStatusChangedMessage. VPN status messages stop the loop
 * once connected and restart or resume it otherwise. ValidateHasInternetAccess runs a short
 * on-demand probe only when the loop last saw the network as up.
 */
using System.Threading;
using TordaRen.Common;
using TordaRen.Common.Network;
using TordaRen.Contract.Messages;
using TordaRen.Core.Extensions;
using TordaRen.Core.Interfaces.Connections;
using TordaRen.Lifecycle.Events;
using TordaRen.Rpc.Contract.Enums;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.Infrastructure.Services.Connections;
public class NetworkConnectionStatusService(
    IMessenger messenger) :
    INetworkConnectionStatusService,
    IAfterInit,
    IRecipient<VpnConnectionChangedMessage>
{
    private readonly TimeSpan _onlineCheckInterval = TimeSpan.FromSeconds(3);
    private readonly TimeSpan _offlineCheckInterval = TimeSpan.FromSeconds(1);
    private readonly TimeSpan _validationTimeout = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Source of the running loop's token; null while polling is stopped, which Receive checks to
    /// decide whether a loop must be started.
    /// </summary>
    private CancellationTokenSource? _loopCts;

    int IAppEvent.Weight => 4;

    public bool HasInternetAccess { get; private set; }

    public Task OnAfterInit()
    {
        StartInternetConnectionChecking();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Result is not cached.
    /// </summary>
    /// <returns>True if connection is up.</returns>
    /// <exception cref="OperationCanceledException"></exception>
    public async Task<bool> ValidateHasInternetAccess(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // the existing state must show online before issuing a fast probe.
        if (!HasInternetAccess)
            return false;

        // The probe ends at the caller's cancellation or after 500 ms, whichever comes first.
        using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        probeCts.CancelAfter(_validationTimeout);

        var result = await InternetConnectivityChecker
            .CheckReachabilityAsync(probeCts.Token)
            .ConfigureAwait(false);

        // A caller cancellation during the probe surfaces as OperationCanceledException rather
        // than as a probe result.
        ct.ThrowIfCancellationRequested();
        return result;
    }

    private void StartInternetConnectionChecking()
    {
        var cts = new CancellationTokenSource();
        AtomicDispose.SwapCancelAndDispose(ref _loopCts, cts);
        _ = RunInternetConnectionCheckCycle(cts.Token);
    }

    private void StopInternetConnectionChecking()
    {
        AtomicDispose.SwapCancelAndDispose(ref _loopCts, null);
    }

    private async Task RunInternetConnectionCheckCycle(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var probeSucceeded = await PerformCheckAsync(ct).ConfigureAwait(false);
            var waitDelay = probeSucceeded ? _onlineCheckInterval : _offlineCheckInterval;
            // The delay suppresses its cancellation exception, so stopping the loop just ends the
            // wait and the while condition exits.
            await Task.Delay(waitDelay, ct).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }
    }

    // returns true if probe succeeded.
    private async Task<bool> PerformCheckAsync(CancellationToken ct)
    {
        // The probe does not get the loop token, so it runs to completion; the check below then
        // drops a stopped loop's result without touching the flag or sending a message.
        var results = await InternetConnectivityChecker
            .CheckHttpReachabilityAsync(CancellationToken.None)
            .ConfigureAwait(false);

        if (ct.IsCancellationRequested)
            return results;

        if (HasInternetAccess != results)
        {
            HasInternetAccess = results;
            messenger.SendOnBackgroundThread(new NetworkConnectionStatusChangedMessage(results));
        }

        return results;
    }

    public void Receive(VpnConnectionChangedMessage message)
    {
        // Connecting always restarts the loop with a fresh token, Reconnecting leaves polling as
        // it is, and any other status starts a loop only if none is running.
        if (message.Status == VpnConnectionStatus.Connected)
        {
            StopInternetConnectionChecking();
            return;
        }

        if (message.Status == VpnConnectionStatus.Connecting)
        {
            StartInternetConnectionChecking();
            return;
        }

        if (message.Status != VpnConnectionStatus.Reconnecting && _loopCts is null)
            StartInternetConnectionChecking();
    }
}
