/*
 * Serves the service's RPC contracts by forwarding each call to a feature service. Connection
 * commands go to the VPN request handler, service control and readiness go to the hosting settings
 * service, and setting changes go to the service setting manager. Each split-tunneling or
 * kill-switch setter stores the new value on the manager first and then calls the matching apply
 * method, so the apply step runs after the value has changed. Synchronous lookups are wrapped in
 * completed tasks.
 */
using TordaRen.Core.Interfaces.Connections;
using TordaRen.Rpc.Contract.Entities.Connection;
using TordaRen.Rpc.Contracts;
using TordaRen.Service.Features.KillSwitch;
using TordaRen.Service.Features.ServiceSettings;
using TordaRen.Service.Features.Settings;
using TordaRen.Service.Features.SplitTunneling;
using TordaRen.Service.Features.Statistics;
using TordaRen.Service.Features.Update;
using TordaRen.Service.Features.Vpn.ConnectionLifecycle;
using TordaRen.Service.Features.Vpn.ConnectionLifecycle.Rpc;
using System.Collections.Immutable;

namespace TordaRen.Service.Rpc;

/// <summary>
/// One class implements all four RPC interfaces, so every contract works through the same injected
/// service instances.
/// </summary>
public class RpcContractController(
    IConnectionStatisticsStorage statisticsStorage,
    IUpdateExecutorService updateService,
    IServiceSettingManager serviceSettingManager,
    IKillSwitchService killSwitchService,
    ISplitTunnelingService splitTunnelingService,
    IHostingSettingsService hostingSettingsService,
    IVpnConnectionRequestHandler requestHandler,
    IVpnConnectionReadiness readiness,
    IOtherVpnDetector otherVpnDetector)
    : IRpcContractController, ITordaRenServiceRpc, IVpnServiceRpc, ISettingsRpc
{
    // Receiver-side gate: the client isn't admitted to the command loop until the service is fully
    // initialized, so a connect call can't land in the startup window.
    public Task WaitUntilReadyForConnect(CancellationToken cancellationToken) =>
        readiness.WaitUntilReadyAsync(cancellationToken);

    /// <summary>
    /// Returns readiness as a bool right away, while WaitUntilReadyForConnect waits until the
    /// service is ready.
    /// </summary>
    public Task<bool> IsServiceReady(CancellationToken cancellationToken) => hostingSettingsService.IsServiceReady(cancellationToken);

    public Task StopService(CancellationToken cancellationToken) => hostingSettingsService.StopService(cancellationToken);

    public Task SetServiceStartType(bool autoStart, CancellationToken cancellationToken) => hostingSettingsService.SetServiceStartType(autoStart, cancellationToken);

    public Task StartUpdate(string installerPath, string expectedSha512, CancellationToken cancellationToken)
    {
        // The returned task completes as soon as StartUpdate returns. The installer path and
        // expected SHA-512 are passed on unchanged.
        updateService.StartUpdate(installerPath, expectedSha512);
        return Task.CompletedTask;
    }

    public Task<bool> Connect(ConnectionRequest<VpnCredentials> request, CancellationToken cancellationToken)
        => requestHandler.Connect(request, cancellationToken);

    public Task<bool> DetectOtherVpn(CancellationToken cancellationToken)
        => otherVpnDetector.VpnDetected(cancellationToken);

    public Task Pause(TimeSpan duration, CancellationToken cancellationToken)
        => requestHandler.Pause(duration, cancellationToken);

    public Task<bool> Resume(CancellationToken cancellationToken) => requestHandler.Resume(cancellationToken);

    public Task Disconnect(CancellationToken cancellationToken) => requestHandler.Disconnect();

    public Task TearDownTunnel(CancellationToken cancellationToken) => requestHandler.TearDownTunnel();

    /// <summary>
    /// The handler's current state is read synchronously and wrapped in an already-completed task.
    /// </summary>
    public Task<VpnConnectionState> GetConnectionState(CancellationToken cancellationToken)
        => Task.FromResult(requestHandler.GetCurrentConnection());

    public Task<DateTime?> GetLastConnectionTime(CancellationToken cancellationToken)
        => Task.FromResult(statisticsStorage.GetLastConnectionTime());

    public Task SetCrashReportEnabled(bool isEnabled, CancellationToken cancellationToken)
    {
        // Only stores the flag. Unlike the other setters, no apply method is called afterwards.
        serviceSettingManager.SendCrashReports = isEnabled;
        return Task.CompletedTask;
    }

    public Task SetKillSwitchEnabled(bool isEnabled, CancellationToken cancellationToken)
    {
        // The flag is stored before both apply calls, so each call runs after the new value is in
        // place.
        serviceSettingManager.KillSwitchEnabled = isEnabled;
        killSwitchService.ApplyInternetKillSwitchSettingsChange();
        splitTunnelingService.ApplySplitTunnelingSettings(); // kill switch excludes process from split tunneling
        return Task.CompletedTask;
    }

    public Task SetSplitTunnelingEnabled(bool isEnabled, CancellationToken cancellationToken)
    {
        serviceSettingManager.SplitTunnelingEnabled = isEnabled;
        splitTunnelingService.ApplySplitTunnelingSettings();
        // The bool? result goes out through the plain Task return type, so callers of this method
        // see only completion, not the stored value.
        return Task.FromResult<bool?>(serviceSettingManager.SplitTunnelingEnabled);
    }

    public Task SetSplitTunnelingApps(ImmutableArray<string> appPaths, CancellationToken cancellationToken)
    {
        // Replaces the whole excluded-app list rather than merging it, then re-applies split
        // tunneling.
        serviceSettingManager.SplitTunnelingExcludedApps = appPaths;
        splitTunnelingService.ApplySplitTunnelingSettings();
        return Task.FromResult<ImmutableArray<string>?>(serviceSettingManager.SplitTunnelingExcludedApps);
    }

    public Task SetSplitTunnelingIps(ImmutableArray<string> ips, CancellationToken cancellationToken)
    {
        // Replaces the whole IP list, then re-applies split tunneling in the same order as the
        // other setters.
        serviceSettingManager.SplitTunnelingIps = ips;
        splitTunnelingService.ApplySplitTunnelingSettings();
        return Task.CompletedTask;
    }
}
