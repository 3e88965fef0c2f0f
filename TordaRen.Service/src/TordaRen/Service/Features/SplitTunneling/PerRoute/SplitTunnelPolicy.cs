using System.Collections.Immutable;
using TordaRen.Common.Enums;

namespace TordaRen.Service.Features.SplitTunneling.PerRoute;

/// <summary>
/// The split-tunnel settings one route plan is built from.
/// </summary>
public sealed record SplitTunnelPolicy(
    bool Enabled,
    SplitTunnelingMode Mode,
    ImmutableArray<string> Ips,
    ImmutableArray<string> Apps)
{
    /// <summary>Entries listed are kept out of the tunnel; everything else goes through it.</summary>
    public bool IsExcludeMode => Mode == SplitTunnelingMode.ExcludeSelectedApps;

    /// <summary>
    /// The tunnel takes the default route (the two /1 routes) unless split tunnelling includes only the
    /// selected entries, which then get routes of their own.
    /// </summary>
    public static bool RequiresFullTunnelRoutes(bool enabled, SplitTunnelingMode mode) =>
        !enabled || mode == SplitTunnelingMode.ExcludeSelectedApps;
}
