using TordaRen.Common.Network.SplitTunneling;
using TordaRen.Service.Features.Settings;
using TordaRen.Service.Features.SplitTunneling.PerRoute.Helpers;
using TordaRen.Service.Features.Vpn;
using TordaRen.Service.NetworkFiltering.SplitTunneling;
using Microsoft.Extensions.Logging;
using System.Net;

namespace TordaRen.Service.Features.SplitTunneling.PerRoute;

/// <summary>
/// Applies every route form shared by the two tunnel policies:
///
///   • Exclude (BypassVpn): host: / cidr: routes go directly out while the VPN claims
///     Windows' default route.
///   • Include (IncludeVpn): host: / cidr: routes go into Wintun even when the physical
///     connection remains Windows' default route.
///
/// Host entries are installed as /32 routes; CIDR entries keep using Windows'
/// longest-prefix matching.
/// </summary>
internal sealed class SplitTunnelRouteEnforcer(IServiceSettingManager settings,
    ISplitTunnelWfpBypass wfpBypass,
    ILogger<SplitTunnelRouteEnforcer> logger) : ISplitTunnelRouteEnforcer
{
    /// <summary>
    /// Every Apply clears this table before adding routes, so it only carries the routes of the
    /// most recent policy.
    /// </summary>
    private readonly IpForwardingRouteTable _forwardingRouteTable = new(logger);

    private const string ZeroNextHop = "0.0.0.0";
    private const int HostPrefixLength = 32;

    // ─── ISplitTunnelRouteEnforcer ─────────────────────────────────────────

    /// <summary>
    /// Single entry point called with the resolved physical adapter info and route
    /// plan. Clears whatever the previous policy laid down and applies the new
    /// policy end-to-end.
    /// </summary>
    public void Apply(SplitTunnelPolicy policy, SplitTunnelNetworkContext context, SplitTunnelRoutePlan plan)
    {
        bool killSwitchEnabled = settings.KillSwitchEnabled;
        // Runs before the mode check, so routes from the previous policy are gone even when the
        // mode flipped or the new plan is empty.
        _forwardingRouteTable.Clear();

        if (policy.IsExcludeMode)
        {
            // Exclude mode with nothing to route drops the WFP bypass as well and adds no routes.
            if (plan.HostAddresses.Count == 0 && plan.CidrRoutes.Count == 0)
            {
                wfpBypass.Clear();
                return;
            }

            ApplyExcludeRoutes(context, plan);
            wfpBypass.ApplyExcludeBypass(plan.ToWfpPlan(), killSwitchEnabled);
        }
        else
        {
            // IncludeVpn keeps the physical adapter in Windows' default route; the
            // physical bypass is applied before any include routes.
            wfpBypass.ApplyIncludePhysicalBypass(context.PhysicalIfIndex, killSwitchEnabled);

            // In include mode the physical bypass stays in place even with an empty plan; only the
            // routes are skipped.
            if (plan.HostAddresses.Count == 0 && plan.CidrRoutes.Count == 0)
            {
                return;
            }

            ApplyIncludeRoutes(context, plan);
        }
    }

    public void Clear()
    {
        // Routes go first, then the WFP bypass. Both are emptied whichever mode was active.
        _forwardingRouteTable.Clear();
        wfpBypass.Clear();
    }

    private void ApplyExcludeRoutes(SplitTunnelNetworkContext context, SplitTunnelRoutePlan plan)
    {
        // Exclude mode: host and CIDR entries go out via the physical gateway.
        foreach (IPAddress ip in plan.HostAddresses)
        {
            // These are more specific than the VPN's default route, so these hosts leave through
            // the physical gateway, outside the tunnel.
            _forwardingRouteTable.Add(ip, HostPrefixLength, context.PhysicalGatewayIp, context.PhysicalIfIndex);
        }

        foreach (CidrEntry entry in plan.CidrRoutes)
        {
            _forwardingRouteTable.Add(entry.Network, entry.PrefixLength, context.PhysicalGatewayIp, context.PhysicalIfIndex);
        }
    }

    private void ApplyIncludeRoutes(SplitTunnelNetworkContext context, SplitTunnelRoutePlan plan)
    {
        // Tunnel mode: these specific hosts go in via Wintun. The more specific
        // prefix wins against the system default route, which usually still lands
        // on the physical adapter because IncludeVpn leaves it alone.
        foreach (IPAddress ip in plan.HostAddresses)
        {
            _forwardingRouteTable.Add(ip, HostPrefixLength, ZeroNextHop, context.WintunIfIndex);
        }

        foreach (CidrEntry entry in plan.CidrRoutes)
        {
            _forwardingRouteTable.Add(entry.Network, entry.PrefixLength, ZeroNextHop, context.WintunIfIndex);
        }
    }
}
