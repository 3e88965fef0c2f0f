/*
 * Exposes user preferences as read-write properties covering startup, crash reports, auto-connect,
 * theme, kill switch, language, updates, background processes, server lists and split tunneling.
 * Members declared nullable can hold no value.
 */
using System.Collections.Immutable;
using TordaRen.Common.Enums;
using TordaRen.Contract.Entities.Update;

namespace TordaRen.Core.Interfaces.Settings;

public interface IAppSettings
{
    bool LaunchAppAtStartup { get; set; }
    bool SendCrashReports { get; set; }
    bool UseAutoConnect { get; set; }
    AutoConnectConnectionType AutoConnectConnectionType { get; set; }
    string? CustomAutoConnectIdentifier { get; set; }
    ApplicationTheme? PreferredApplicationTheme { get; set; }
    bool KillSwitchEnabled { get; set; }
    ApplicationLanguage ApplicationLanguage { get; set; }
    UpdateChannel UpdateChannel { get; set; }
    bool CheckForUpdates { get; set; }
    /// <summary>
    /// Null means no timestamp has been stored.
    /// </summary>
    DateTime? LastUpdateCheckAt { get; set; }
    bool AllowBackgroundProcesses { get; set; }
    /// <summary>
    /// ImmutableArray is a struct, so a default instance has IsDefault set to true and throws when
    /// enumerated, unlike ImmutableArray.Empty.
    /// </summary>
    ImmutableArray<string> RecentServers { get; set; }
    ImmutableArray<string> FavoriteServers { get; set; }
    string? VpnServerCityToReconnectTo { get; set; }
    int SubscriptionExpiringAlertSkippedForDay { get; set; }
    bool SplitTunnelingEnabled { get; set; }
    bool ShowConnectionPopup { get; set; }
    ImmutableArray<string> SplitTunnelApps { get; set; }
    ImmutableArray<string> SplitTunnelingIps { get; set; }
}
