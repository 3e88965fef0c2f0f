using TordaRen.Service.Features.Settings;

namespace TordaRen.Service.Features.SplitTunneling.PerRoute.Helpers;

/// <summary>
/// Each setting is read once into the policy. Later settings changes only take effect through a new
/// call.
/// </summary>
internal static class ServiceSettingManagerExtensions
{
    /// <summary>
    /// Project the service settings singleton into the immutable
    /// <see cref="SplitTunnelPolicy"/> value the policy pipeline operates on.
    /// </summary>
    public static SplitTunnelPolicy ToSplitTunnelPolicy(this IServiceSettingManager s)
        => new(
            s.SplitTunnelingEnabled,
            s.SplitTunnelingMode,
            s.SplitTunnelingIps,
            s.SplitTunnelingExcludedApps);
}
