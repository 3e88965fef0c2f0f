/*
 * Declares the user's application settings as read-write properties. It also declares an event
 * whose arguments carry each changed setting's name with its old and new values.
 */
using System.Collections.Immutable;
using TordaRen.Common.Enums;
using TordaRen.Contract.Entities.Update;
using TordaRen.Core.Entities.AppSettings;

namespace TordaRen.Core.Interfaces;

public interface IAppSettings
{
    event EventHandler<SettingsChangedEventArgs> SettingsChanged;

    bool HasActiveSubscription { get; set; }

    DateTime SubscriptionExpiredTime { get; set; }
    bool LaunchAppAtStartup { get; set; }
    bool ShowConnectionNotifications { get; set; }

    string Email { get; set; }
    bool SendCrashReports { get; set; }
    bool UseAutoConnect { get; set; }
    AutoConnectConnectionType AutoConnectConnectionType { get; set; }
    string CustomAutoConnectIdentifier { get; set; }
    /// <summary>
    /// Nullable, so the absence of a preferred theme can be represented.
    /// </summary>
    ApplicationTheme? PreferredApplicationTheme { get; set; }
    bool KillSwitchEnabled { get; set; }
    bool ReenableKillSwitchAfterLogin { get; set; }
    ApplicationLanguage ApplicationLanguage { get; set; }
    UpdateChannel UpdateChannel { get; set; }
    bool CheckForUpdates { get; set; }
    bool AllowBackgroundProcesses { get; set; }
    /// <summary>
    /// These are immutable arrays, so adding or removing a server means assigning a whole new array
    /// through the setter.
    /// </summary>
    ImmutableArray<string> RecentServers { get; set; }
    ImmutableArray<string> FavoriteServers { get; set; }
    public string VpnServerCityToReconnectTo { get; set; }
    public int SubscriptionExpiringAlertSkippedForDay { get; set; }
}
