using TordaRen.Service.Core.Common.Models;
using TordaRen.Service.Core.Driver.Client;
using TordaRen.Service.Core.Driver.Monitoring;
using TordaRen.Service.Features.Settings;
using TordaRen.Service.Features.SplitTunneling.Internal;
using TordaRen.Service.Infrastructure;
using TordaRen.Service.NetworkFiltering.SplitTunneling;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TordaRen.Service.Features.SplitTunneling.PerApp;

/// <summary>
/// Per-app enforcement runs in three phases. Inactive; Redirecting, which uses the driver config
/// plus connect filters; and SoftBlocking, which uses block filters while the driver is not ready.
/// Every entry point takes _lock, so VPN events, settings changes and driver readiness are handled
/// one at a time.
/// </summary>
internal sealed class SplitTunnelAppEnforcer : ISplitTunnelAppEnforcer
{
    private readonly IServiceSettingManager _settings;
    private readonly IDriverClient _driverClient;
    private readonly ICalloutDriverMonitor _monitor;
    private readonly ISplitTunnelingCalloutInstaller _calloutInstaller;
    private readonly ITcpSessionTerminator _tcpSessions;
    private readonly ILogger<SplitTunnelAppEnforcer> _logger;
    private readonly Lock _lock = new();
    private SplitTunnelPhase _phase = SplitTunnelPhase.Inactive;
    /// <summary>
    /// Null until OnVpnConnected and cleared on connecting or disconnect. Redirecting is only
    /// entered with this set, and every path that clears it also leaves Redirecting.
    /// </summary>
    private uint? _vpnPhysicalIp;
    private ulong _vpnTunnelAdapterLuid;
    /// <summary>
    /// Win32 paths from the last redirect, kept so the next reset also flushes apps that were
    /// dropped from the list.
    /// </summary>
    private List<string> _redirectedAppPaths = [];

    public SplitTunnelAppEnforcer(IServiceSettingManager settings,
        IDriverClient driverClient,
        ICalloutDriverMonitor monitor,
        ISplitTunnelingCalloutInstaller calloutInstaller,
        ITcpSessionTerminator tcpSessions,
        ILogger<SplitTunnelAppEnforcer> logger)
    {
        _settings = settings;
        _driverClient = driverClient;
        _monitor = monitor;
        _calloutInstaller = calloutInstaller;
        _tcpSessions = tcpSessions;
        _logger = logger;
        // The handler takes _lock as well, so readiness changes cannot interleave with VPN events.
        monitor.ReadinessChanged += OnDriverReadinessChanged;
    }

    public void ApplySettings()
    {
        using Lock.Scope _ = _lock.EnterScope();

        var apps = ResolveAppPaths();
        // Applies when disabled, or when no configured app resolved. All enforcement is removed,
        // but the VPN session state is kept.
        if (!CanBeActive(apps))
        {
            Suspend();
            return;
        }

        switch (_phase)
        {
            // Cases with a when-guard must stay above the unguarded case for the same phase, or
            // they are never reached.
            case SplitTunnelPhase.Inactive when _vpnPhysicalIp is not null:
                // 2. VPN IS connected → enter whichever redirect state matches the
                //    driver's current readiness.
                TryActivate(_vpnPhysicalIp.Value, apps);
                break;

            // 1. VPN not connected, physical IP not known yet → do nothing; the
            //    stored apps on _settings will be picked up when OnVpnConnected fires.
            case SplitTunnelPhase.Inactive:
                break;

            // 3. Already redirecting and driver still ready → push the new config to the
            //    driver.
            case SplitTunnelPhase.Redirecting when _monitor.IsReady:
                UpdateRedirect(apps);
                break;

            // 3b. Driver went Faulted between events — fall through to soft-block.
            case SplitTunnelPhase.Redirecting:
                _logger.LogWarning("SplitTunneling: driver not available, switching to soft-block");

                TryApplySoftBlock(apps);
                break;

            // 4. Soft-blocking → refresh the soft-block filters with the current apps.
            case SplitTunnelPhase.SoftBlocking:
                {
                    // Driver might have just come up → upgrade out of soft-block.
                    if (_vpnPhysicalIp is { } ip && _monitor.IsReady)
                    {
                        ActivateRedirect(ip, apps);
                    }
                    else
                    {
                        TryApplySoftBlock(apps);
                    }
                    break;
                }

            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    // ─── VPN lifecycle ─────────────────────────────────────────────────────

    /// <summary>VPN is connecting: soft-block immediately without waiting for the driver.</summary>
    public void OnVpnConnecting()
    {
        using Lock.Scope _ = _lock.EnterScope();

        // Cleared so that a driver becoming ready now cannot redirect with the previous session's
        // IP. Redirect waits for OnVpnConnected.
        _vpnPhysicalIp = null;

        var apps = ResolveAppPaths();
        if (!CanBeActive(apps))
        {
            Suspend();
            return;
        }

        _logger.LogInformation("SplitTunneling: connecting — soft-blocking {Count} apps", apps.Count);
        TryApplySoftBlock(apps);
    }

    /// <summary>VPN connected: upgrade from soft-block (or do nothing) to driver redirect.</summary>
    public void OnVpnConnected(uint physicalIpV4, ulong tunnelAdapterLuid)
    {
        using Lock.Scope _ = _lock.EnterScope();

        _vpnPhysicalIp = physicalIpV4;
        _vpnTunnelAdapterLuid = tunnelAdapterLuid;

        var apps = ResolveAppPaths();
        if (!CanBeActive(apps))
        {
            Suspend();
            return;
        }

        TryActivate(physicalIpV4, apps);
    }

    /// <summary>
    /// VPN disconnected: full teardown regardless of phase (driver or soft-block).
    /// </summary>
    public void OnVpnDisconnected()
    {
        using Lock.Scope _ = _lock.EnterScope();

        // Must run before the IP is cleared. TearDown returns early only when Inactive with no IP,
        // so clearing first would skip removal after a suspend.
        TearDown();

        _vpnPhysicalIp = null;
    }

    // ─── Driver readiness changes ──────────────────────────────────────────

    private void OnDriverReadinessChanged(bool ready)
    {
        using Lock.Scope _ = _lock.EnterScope();

        if (!ready)
        {
            // Driver lost — downgrade to soft-block if we were redirecting or should
            // already be protecting the configured apps. Otherwise, there is
            // nothing to do.
            if (_phase == SplitTunnelPhase.Inactive && _vpnPhysicalIp is null)
            {
                return;
            }

            var apps = ResolveAppPaths();
            if (CanBeActive(apps))
            {
                _logger.LogWarning("SplitTunneling: driver lost readiness, switching to soft-block");
                TryApplySoftBlock(apps);
            }
            else
            {
                Suspend();
            }
        }
        else
        {
            // Driver came back — upgrade out of soft-block if we have an active VPN session.
            if (_vpnPhysicalIp is not { } ip)
            {
                return;
            }

            var apps = ResolveAppPaths();
            if (!CanBeActive(apps))
            {
                Suspend();
                return;
            }

            ActivateRedirect(ip, apps);
        }
    }

    // ─── Core: redirect vs soft-block ─────────────────────────────────────

    private void TryActivate(uint physicalIp, List<NtAppPath> apps)
    {
        if (_monitor.IsReady)
        {
            // Driver is already operational — go straight to kernel redirect, no soft-block needed.
            ActivateRedirect(physicalIp, apps);
            return;
        }

        // Driver not ready (not installed, still starting, or faulted) → soft-block.
        if (_phase == SplitTunnelPhase.SoftBlocking)
        {
            _logger.LogWarning(
                "SplitTunneling: driver not ready, soft-block already active");
            return;
        }

        _logger.LogWarning("SplitTunneling: driver not ready — soft-blocking {Count} apps", apps.Count);
        TryApplySoftBlock(apps);
    }

    private void ActivateRedirect(uint physicalIp, List<NtAppPath> apps)
    {
        _logger.LogInformation(
            "SplitTunneling: redirecting {Count} apps, physIP=0x{Ip:X8}",
            apps.Count, physicalIp);

        try
        {
            // Driver config is set before the filters. The phase changes only after both succeed,
            // and any failure tears everything down instead of leaving a partial redirect.
            _driverClient.SetConfig(apps, _settings.SplitTunnelingMode, physicalIp, _vpnTunnelAdapterLuid);
            InstallConnectedFilters(physicalIp, apps);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SplitTunneling: failed to install redirect filters");

            TearDown();
            return;
        }

        _phase = SplitTunnelPhase.Redirecting;
        // Flushes these apps' existing TCP sessions once the new config and filters are installed.
        ResetRedirectedAppSessions(apps);
    }

    private void UpdateRedirect(List<NtAppPath> apps)
    {
        _logger.LogInformation("SplitTunneling: updating redirect config for {Count} apps", apps.Count);

        try
        {
            // Non-null here, because Redirecting is only reached through ActivateRedirect with a
            // known IP.
            _driverClient.SetConfig(apps, _settings.SplitTunnelingMode, _vpnPhysicalIp!.Value, _vpnTunnelAdapterLuid);
            InstallConnectedFilters(_vpnPhysicalIp.Value, apps);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SplitTunneling: failed to update redirect config");

            TearDown();
            return;
        }

        ResetRedirectedAppSessions(apps);
    }

    private void ResetRedirectedAppSessions(List<NtAppPath> apps)
    {
        // For example, previous {A, B} and current {B, C} flushes A, B and C, then remembers {B,
        // C}. Path matching ignores case.
        IEnumerable<string> currentApps = apps.Select(a => a.Win32Path);
        // Include the previous process set so app or mode changes also reset
        // sessions that were redirected before the new config was installed.
        _tcpSessions.FlushTcpSessionsOwnedBy([.. _redirectedAppPaths.Union(currentApps, StringComparer.OrdinalIgnoreCase)]);
        _redirectedAppPaths = [.. currentApps];
    }

    private void TryApplySoftBlock(List<NtAppPath> apps)
    {
        try
        {
            // Removes the redirect filters first so they never coexist with the soft-block set.
            // The phase becomes SoftBlocking only if installation succeeds.
            _calloutInstaller.RemoveAllSplitTunnelingFilters();
            _calloutInstaller.InstallSoftBlockFilters(apps.Select(a => a.Win32Path).ToList(), _settings.SplitTunnelingMode);
            _phase = SplitTunnelPhase.SoftBlocking;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SplitTunneling: failed to install soft-block filters");
            TearDown();
        }
    }

    // ─── Connect-auth helpers ──────────────────────────────────────────────

    private void InstallConnectedFilters(uint physicalIp, List<NtAppPath> apps)
    {
        TordaRenFilterContext filterContext = new()
        {
            Version = 1,
            PhysicalIpV4 = physicalIp
        };

        // Sized exactly to the struct and valid only during this call, so the installer must copy
        // the bytes if it keeps them.
        Span<byte> phCtx = stackalloc byte[Unsafe.SizeOf<TordaRenFilterContext>()];
        MemoryMarshal.Write(phCtx, in filterContext);

        _calloutInstaller.InstallConnectedFilters(apps.Select(a => a.Win32Path).ToList(), phCtx, _settings.SplitTunnelingMode);
    }

    // ─── Teardown helpers ──────────────────────────────────────────────────

    /// <summary>
    /// Tear down enforcement while a connection exists, but leave the exact
    /// policy in place.
    ///
    /// Reconnect does not mean the user changed their exclusion list. Clear every
    /// installed enforcement form, then a future
    /// <see cref="ApplySettings"/> call can reinstall the currently selected apps against the
    /// VPN connection. Unlike <see cref="TearDown"/>, this also flushes
    /// the TCP sessions of previously redirected apps while a VPN session is known.
    /// </summary>
    private void Suspend()
    {
        // Already inactive means nothing was installed, so there is no removal and no flush.
        if (_phase == SplitTunnelPhase.Inactive)
        {
            return;
        }

        _logger.LogInformation("SplitTunneling: suspending (VPN session preserved)");
        RemoveEnforcement();
        _phase = SplitTunnelPhase.Inactive;
        // Flushes only while a VPN session is known and some apps had been redirected.
        if (_vpnPhysicalIp is not null && _redirectedAppPaths.Count > 0)
        {
            _tcpSessions.FlushTcpSessionsOwnedBy(_redirectedAppPaths);
        }
        _redirectedAppPaths = [];
    }

    private void TearDown()
    {
        if (_phase == SplitTunnelPhase.Inactive && _vpnPhysicalIp is null)
        {
            // Nothing enabled.
            return;
        }

        _logger.LogInformation("SplitTunneling: tearing down");

        RemoveEnforcement();

        _phase = SplitTunnelPhase.Inactive;
        _redirectedAppPaths = [];
    }

    private void RemoveEnforcement()
    {
        // Clear the driver config so a later reconnect never reuses a stale
        // app list or physical IP.
        try
        {
            // Each step has its own try, so a driver failure still lets the filters be removed.
            // Errors are logged rather than thrown, so teardown paths always finish.
            _driverClient.ClearConfiguration();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SplitTunneling: failed to clear driver configuration");
        }

        // Belt-and-suspenders: explicitly remove all filters the service installed.
        try
        {
            _calloutInstaller.RemoveAllSplitTunnelingFilters();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SplitTunneling: failed to remove split-tunnel filters");
        }
    }

    /// <summary>
    /// Needs at least one resolved app. A list whose files are all absent counts as empty.
    /// </summary>
    private bool CanBeActive(List<NtAppPath> apps) =>
            _settings.SplitTunnelingEnabled && apps.Count > 0;

    private List<NtAppPath> ResolveAppPaths()
    {
        var raw = _settings.SplitTunnelingExcludedApps;

        var resolved = new List<NtAppPath>(raw.Length);

        foreach (var p in raw)
        {
            // Checked on every call, so an app installed later is picked up at the next event.
            // Absent files are skipped, not kept.
            if (!File.Exists(p))
            {
                _logger.LogWarning("SplitTunneling: skipping missing app '{Path}'", p);
                continue;
            }

            if (NtAppPath.TryCreate(p.AsSpan(), out var ntPath))
            {
                resolved.Add(ntPath);
            }
            else
            {
                _logger.LogDebug("SplitTunneling: skipping unresolved app path '{Path}'", p);
            }
        }

        return resolved;
    }
}
