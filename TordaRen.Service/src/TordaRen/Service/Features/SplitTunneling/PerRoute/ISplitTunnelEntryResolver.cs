/*
 * Turns a list of parsed split-tunnel entries into a route plan asynchronously, with a separate
 * call that clears its domain cache.
 */
using TordaRen.Common.Network.SplitTunneling;

namespace TordaRen.Service.Features.SplitTunneling.PerRoute;

internal interface ISplitTunnelEntryResolver
{
    Task<SplitTunnelRoutePlan> Resolve(
        IReadOnlyList<SplitTunnelParsedEntry> entries,
        CancellationToken cancellationToken);

    void ClearDomainCache();
}
