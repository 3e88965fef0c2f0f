/*
 * Toggle and TrySet operations for settings, all returning tasks. Only TrySetSplitTunnelingIps
 * reports an outcome, as a bool.
 */
using System.Collections.Immutable;

namespace TordaRen.Core.Interfaces.Settings;

public interface ISynchronizedSettingsManager
{
    Task ToggleKillSwitchSetting();
    Task TrySetToggleAllowBackgroundProcessesSetting(bool allowBackgroundProcessesSetting);
    Task ToggleSendCrashReportsSetting();
    Task TrySetSplitTunnelingEnabled(bool enabled);
    Task TrySetSplitTunnelApps(ImmutableArray<string> appPaths);
    Task<bool> TrySetSplitTunnelingIps(ImmutableArray<string> ips);
}
