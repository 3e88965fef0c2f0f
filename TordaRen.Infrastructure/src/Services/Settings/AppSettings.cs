/*
 * Exposes persisted application settings as typed properties, each stored in ISettingsStorage
 * under its own property name through CallerMemberName. Setters write and broadcast a
 * SettingChangedMessage only when the value differs from what is stored. Several booleans are
 * stored as bool? and read as true when null, and arrays are normalized so readers never get a
 * default ImmutableArray.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.Immutable;
using TordaRen.Common.Enums;
using TordaRen.Contract.Entities.Update;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Settings;
using TordaRen.Core.Extensions;

namespace TordaRen.Infrastructure.Services.Settings;

public sealed class AppSettings(
    ISettingsStorage storage,
    IMessenger messenger) : IAppSettings
{
    public bool LaunchAppAtStartup
    {
        get => Get<bool>();
        set => Set(value);
    }

    public bool SendCrashReports
    {
        // The setter passes bool? explicitly so Set compares bool? values; setting true over a
        // stored null compares null with true, so it writes and notifies even though the getter
        // already showed true.
        get => Get<bool?>() ?? true;
        set => Set<bool?>(value);
    }

    public bool UseAutoConnect
    {
        get => Get<bool>();
        set => Set(value);
    }

    public AutoConnectConnectionType AutoConnectConnectionType
    {
        get => Get<AutoConnectConnectionType>();
        set => Set(value);
    }

    public string? CustomAutoConnectIdentifier
    {
        get => Get<string?>();
        set => Set(value);
    }

    public ApplicationTheme? PreferredApplicationTheme
    {
        get => Get<ApplicationTheme?>();
        set => Set(value);
    }

    public bool KillSwitchEnabled
    {
        get => Get<bool>();
        set => Set(value);
    }

    public ApplicationLanguage ApplicationLanguage
    {
        get => Get<ApplicationLanguage>();
        set => Set(value);
    }

    public UpdateChannel UpdateChannel
    {
        get => Get<UpdateChannel>();
        set => Set(value);
    }

    public bool CheckForUpdates
    {
        get => Get<bool?>() ?? true;
        set => Set<bool?>(value);
    }

    public DateTime? LastUpdateCheckAt
    {
        get => Get<DateTime?>();
        set => Set(value);
    }

    public ImmutableArray<string> RecentServers
    {
        get => GetArray<string>();
        set => SetArray(value);
    }

    public bool AllowBackgroundProcesses
    {
        get => Get<bool?>() ?? true;
        set => Set<bool?>(value);
    }

    public ImmutableArray<string> FavoriteServers
    {
        get => GetArray<string>();
        set => SetArray(value);
    }

    public string? VpnServerCityToReconnectTo
    {
        get => Get<string?>();
        set => Set(value);
    }

    public int SubscriptionExpiringAlertSkippedForDay
    {
        get => Get<int>();
        set => Set(value);
    }

    public bool SplitTunnelingEnabled
    {
        get => Get<bool>();
        set => Set(value);
    }

    public bool ShowConnectionPopup
    {
        get => Get<bool?>() ?? true;
        set => Set<bool?>(value);
    }

    public ImmutableArray<string> SplitTunnelApps
    {
        get => GetArray<string>();
        set => SetArray(value);
    }

    public ImmutableArray<string> SplitTunnelingIps
    {
        get => GetArray<string>();
        set => SetArray(value);
    }


    private T Get<T>([CallerMemberName] string propertyName = "") => storage.Get<T>(propertyName);

    private ImmutableArray<T> GetArray<T>([CallerMemberName] string propertyName = "")
    {
        var value = Get<ImmutableArray<T>>(propertyName);
        // A default (uninitialized) array becomes empty, so callers can enumerate without checking
        // IsDefault.
        return value.IsDefault ? [] : value;
    }

    private void Set<T>(T? value, [CallerMemberName] string propertyName = "")
    {
        // The stored value is read back under the same key and type, and an equal value causes
        // neither a write nor a message.
        var oldValue = Get<T?>(propertyName);

        if (!EqualityComparer<T?>.Default.Equals(oldValue, value))
        {
            storage.Set(propertyName, value);
            messenger.SendOnBackgroundThread(new SettingChangedMessage(propertyName));
        }
    }

    private void SetArray<T>(ImmutableArray<T> array, [CallerMemberName] string propertyName = "")
    {
        var oldValue = Get<ImmutableArray<T>>(propertyName);
        // Both sides are normalized to empty before the element-by-element comparison, so
        // replacing an unset list with an empty one writes nothing and sends no message.
        oldValue = oldValue.IsDefault ? [] : oldValue;

        array = array.IsDefault ? [] : array;

        if (!oldValue.SequenceEqual(array))
        {
            // An empty array is stored as default, giving one stored form for an empty list, which
            // GetArray turns back into empty.
            storage.Set(propertyName, !array.IsEmpty ? array : default(ImmutableArray<T>));
            messenger.SendOnBackgroundThread(new SettingChangedMessage(propertyName));
        }
    }
}
