/*
 * Drives the VPN leak-protection filters by coordinating five filter groups that all write through
 * one shared filter engine. After service initialization, OnAfterInit resets the app and DNS
 * filters and adds permits again, persistent ones when the engine already holds permanent filters.
 * EnableLeakProtection recreates the common permits if the requested persistence differs from the
 * engine's. It then picks a DNS block or permit depending on whether the connection reports a
 * tunnel adapter, rebuilds the VPN permits and applies the kill switch. DisableLeakProtection
 * removes only the DNS block, kill switch and VPN permits, so app and private network permits
 * remain.
 */
using TordaRen.Common.AppPaths;
using TordaRen.Lifecycle;
using TordaRen.Lifecycle.Events;
using TordaRen.Service.NetworkFiltering.Engine;
using TordaRen.Service.NetworkFiltering.Entities;
using TordaRen.Service.NetworkFiltering.Protection.Filters;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace TordaRen.Service.NetworkFiltering.Protection;

/// <summary>
/// Orchestrates firewall operations via Filter Engine.
/// </summary>
internal sealed class Firewall(
    IFilterEngine filterEngine,
    IAppPathsProvider appPathsProvider,
    ILogger<Firewall> logger) : IFirewall, IAfterInit
{
    private readonly IFilterEngine _filterEngine = filterEngine;
    private readonly ILogger<Firewall> _logger = logger;
    /// <summary>
    /// Every filter group wraps the same engine instance passed to the constructor.
    /// </summary>
    private readonly PrivateNetworkFilters _privateNetworkFilters = new(filterEngine);
    private readonly KillSwitchFilters _killSwitchFilters = new(filterEngine);
    private readonly VpnFilters _vpnFilters = new(filterEngine);
    private readonly AppFilters _appFilters = new(appPathsProvider, filterEngine);
    private readonly DnsFilters _dnsFilters = new(filterEngine);

    /// <summary>
    /// Removing the app permit and DNS block first means the apply calls below start from neither;
    /// private network permits are added only in the non-persistent branch.
    /// </summary>
    public Task OnAfterInit()
    {
        _appFilters.RemovePermit();
        _dnsFilters.RemoveBlock();

        var hasPermanentFilters = _filterEngine.HasPermanentFilters();

        if (hasPermanentFilters)
        {
            _appFilters.ApplyPermit(persistent: true);
            _dnsFilters.ApplyPermit(persistent: true);
        }
        else
        {
            _appFilters.ApplyPermit(persistent: false);
            _dnsFilters.ApplyPermit(persistent: false);
            _privateNetworkFilters.ApplyPermit(persistent: false);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Exceptions are logged and rethrown, so callers learn when filters fail to apply.
    /// </summary>
    public void EnableLeakProtection(FirewallParams firewallParams)
    {
        try
        {
            _logger.LogInformation("Blocking internet");

            var start = Stopwatch.GetTimestamp();
            EnableLeakProtectionCore(firewallParams);

            _logger.LogInformation(
                "Internet blocked in {TotalMilliseconds}ms",
                Stopwatch.GetElapsedTime(start).TotalMilliseconds);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while applying network filters");
            throw;
        }
    }

    /// <summary>
    /// Unlike EnableLeakProtection, failures here are logged and not rethrown, so callers are not
    /// told when removal fails.
    /// </summary>
    public void DisableLeakProtection()
    {
        try
        {
            _logger.LogInformation("Restoring internet");

            var start = Stopwatch.GetTimestamp();

            DisableLeakProtectionCore();

            _logger.LogInformation(
                "Internet restored in {TotalMilliseconds}ms",
                Stopwatch.GetElapsedTime(start).TotalMilliseconds);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while deleting network filters");
        }
    }

    private void DisableLeakProtectionCore()
    {
        _dnsFilters.RemoveBlock();
        _killSwitchFilters.RemoveBlock();
        _vpnFilters.RemovePermit();
    }

    private void EnableLeakProtectionCore(FirewallParams firewallParams)
    {
        var isPersistent = firewallParams.Persistent;

        // Persistence changed?
        var persistenceChanged = isPersistent != _filterEngine.HasPermanentFilters();
        // Example: Persistent is true while the engine holds no permanent filters, so every common
        // filter, including the kill switch, is removed and the app and private network permits
        // are added again as persistent; the kill switch comes back persistent at the end.
        if (persistenceChanged)
        {
            _logger.LogInformation("Persistence changed, recreating common filters");

            _appFilters.RemovePermit();
            _privateNetworkFilters.RemovePermit();
            _killSwitchFilters.RemoveBlock();
            _dnsFilters.RemoveBlock();
            _dnsFilters.RemovePermit();

            _appFilters.ApplyPermit(isPersistent);
            _privateNetworkFilters.ApplyPermit(isPersistent);
        }

        var vpnAdapterLuid = firewallParams.Connection?.AdapterLuid;
        // A tunnel adapter LUID means DNS is blocked; without one, the block is swapped back for a
        // permit.
        if (vpnAdapterLuid != null)
        {
            _dnsFilters.RemovePermit();
            _dnsFilters.ApplyBlock(isPersistent);
        }
        else
        {
            _dnsFilters.RemoveBlock();
            _dnsFilters.ApplyPermit(isPersistent);
        }

        // VPN permits are always rebuilt from the current params, and the kill switch block goes
        // on last.
        _vpnFilters.RemovePermit();
        _vpnFilters.ApplyPermit(firewallParams);
        _killSwitchFilters.ApplyBlock(isPersistent);
    }
}
