using TordaRen.Service.NetworkFiltering.SplitTunneling;

namespace TordaRen.Service.Features.SplitTunneling.PerRoute.Helpers;

internal static class SplitTunnelRoutePlanExtensions
{
    /// <summary>
    /// Bridge to the WFP wrapper. The plan itself doesn't know about the WFP
    /// plan shape; this extension is the seam between the two and keeps
    /// callers from having to construct the WFP plan.
    /// </summary>
    public static SplitTunnelWfpPlan ToWfpPlan(this SplitTunnelRoutePlan plan)
    {
        // A fresh plan with its own lists, built in the same order. Later additions to the route
        // plan do not reach it.
        SplitTunnelWfpPlan wfpPlan = new();

        foreach (var host in plan.HostAddresses)
        {
            wfpPlan.HostAddresses.Add(host);
        }

        foreach (var entry in plan.CidrRoutes)
        {
            wfpPlan.CidrRoutes.Add(entry);
        }

        return wfpPlan;
    }
}
