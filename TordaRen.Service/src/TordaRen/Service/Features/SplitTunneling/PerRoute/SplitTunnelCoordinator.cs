using Microsoft.Extensions.Logging;
using TordaRen.Common.Network.SplitTunneling;
using TordaRen.Service.Features.Settings;
using TordaRen.Service.Features.SplitTunneling.PerRoute.Helpers;
using TordaRen.Service.Infrastructure;

namespace TordaRen.Service.Features.SplitTunneling.PerRoute;

/// <summary>
/// Keeps the per-route split tunnel in step with the settings and the tunnel: builds the route plan from
/// the configured entries, applies it while connected, clears it on disconnect, and watches domains.
/// </summary>
internal sealed class SplitTunnelCoordinator(
    IServiceSettingManager settings,
    ISplitTunnelEntryResolver resolver,
    ISplitTunnelRouteEnforcer enforcer,
    ISplitTunnelFullTunnelRouteSync fullTunnelRoutes,
    SplitTunnelDomainMonitor domainMonitor,
    ITcpSessionTerminator tcpSessions,
    ILogger<SplitTunnelCoordinator> logger) : ISplitTunnelCoordinator
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private SplitTunnelNetworkContext? _context;
    private SplitTunnelRoutePlan? _preResolved;

    /// <summary>
    /// Resolves the entries while DNS still goes over the physical link, before the full-tunnel routes exist.
    /// </summary>
    public async Task PreResolveBeforeFullTunnel(CancellationToken cancellationToken)
    {
        var policy = settings.ToSplitTunnelPolicy();
        _preResolved = policy.Enabled ? await resolver.Resolve(ParseEntries(policy), cancellationToken) : null;
    }

    public async Task OnVpnConnected(SplitTunnelNetworkContext context, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            _context = context;
            var plan = Interlocked.Exchange(ref _preResolved, null);
            await ApplyLocked(plan, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }

        if (ShouldMonitorDomains())
            domainMonitor.Start(ct => Refresh(ct, flushDnsCache: true));
    }

    public async Task OnVpnDisconnected()
    {
        domainMonitor.Stop();
        await _gate.WaitAsync();
        try
        {
            _context = null;
            _preResolved = null;
            enforcer.Clear();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task Refresh(CancellationToken cancellationToken, bool flushDnsCache = false, bool flushTcpSessions = false)
    {
        if (flushDnsCache)
            resolver.ClearDomainCache();

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Not connected: the next connect builds the plan.
            if (_context is null)
                return;

            var policy = settings.ToSplitTunnelPolicy();
            fullTunnelRoutes.SetFullTunnelRoutes(SplitTunnelPolicy.RequiresFullTunnelRoutes(policy.Enabled, policy.Mode));
            await ApplyLocked(null, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }

        if (flushTcpSessions)
            tcpSessions.FlushTcpSessions(_context?.VpnServerIp is { } serverIp ? [serverIp] : null);
    }

    public bool ShouldMonitorDomains()
    {
        var policy = settings.ToSplitTunnelPolicy();
        return policy.Enabled && ParseEntries(policy).OfType<DomainEntry>().Any();
    }

    private async Task ApplyLocked(SplitTunnelRoutePlan? plan, CancellationToken cancellationToken)
    {
        var policy = settings.ToSplitTunnelPolicy();
        if (!policy.Enabled || _context is null)
        {
            enforcer.Clear();
            return;
        }

        plan ??= await resolver.Resolve(ParseEntries(policy), cancellationToken);
        logger.LogInformation("Split tunnel: {Mode} with {Hosts} host(s) and {Networks} network(s)",
            policy.Mode, plan.HostAddresses.Count, plan.CidrRoutes.Count);
        enforcer.Apply(policy, _context, plan);
    }

    private List<SplitTunnelParsedEntry> ParseEntries(SplitTunnelPolicy policy)
    {
        var entries = new List<SplitTunnelParsedEntry>(policy.Ips.Length);
        foreach (var raw in policy.Ips)
        {
            if (SplitTunnelEntryParser.TryParse(raw, out var entry))
                entries.Add(entry);
            else
                logger.LogWarning("Split tunnel: ignoring unreadable entry '{Entry}'", raw);
        }
        return entries;
    }
}
