using TordaRen.Common.Enums;
using TordaRen.Core.Interfaces.Settings;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace TordaRen.Service.Features.Settings;

/// <summary>
/// Manages service-side settings.
/// </summary>
public class ServiceSettingManager : IServiceSettingManager
{
    private readonly ISettingsStorage _settingsStorage;

    /// <summary>The pre-rename key the app paths array was stored under. Read as a
    /// fallback when the new key has no value yet, so an upgrade doesn't silently empty
    /// the list the service has been enforcing. All subsequent saves write the new key.</summary>
    private const string LegacySplitTunnelingAppsKey = "SplitTunnelingApps";

    /// <summary>
    /// Create new instance of <see cref="ServiceSettingManager"/> class.
    /// </summary>
    public ServiceSettingManager(ISettingsStorage storage)
    {
        _settingsStorage = storage;
    }

    /// <inheritdoc/>
    public bool SendCrashReports
    {
        get => Get<bool>();
        set => Set(value);
    }

    /// <inheritdoc/>
    public bool KillSwitchEnabled
    {
        get => Get<bool>();
        set => Set(value);
    }

    /// <inheritdoc/>
    public bool SplitTunnelingEnabled
    {
        get => Get<bool>();
        set => Set(value);
    }

    public SplitTunnelingMode SplitTunnelingMode => SplitTunnelingMode.ExcludeSelectedApps;

    public ImmutableArray<string> SplitTunnelingExcludedApps
    {
        // Fall back to the pre-rename key so a value saved by an older service build
        // isn't mistaken for "nothing configured".
        get
        {
            var value = _settingsStorage.Get<ImmutableArray<string>>(nameof(SplitTunnelingExcludedApps));
            // IsDefault means this key holds no value. A stored empty array is not default and
            // wins, so an emptied list does not bring back the legacy one.
            if (!value.IsDefault)
            {
                return value;
            }

            var legacy = _settingsStorage.Get<ImmutableArray<string>>(LegacySplitTunnelingAppsKey);
            // Never returns a default array, because callers such as the app enforcer read Length,
            // which throws on one.
            return !legacy.IsDefault ? legacy : ImmutableArray<string>.Empty;
        }
        // Writes only the new key. The legacy key is left untouched and is shadowed once this key
        // holds a value.
        set => _settingsStorage.Set(nameof(SplitTunnelingExcludedApps), value);
    }

    public ImmutableArray<string> SplitTunnelingIps
    {
        // Never a default array: callers enumerate it.
        get
        {
            var value = Get<ImmutableArray<string>>();
            return value.IsDefault ? ImmutableArray<string>.Empty : value;
        }
        set => Set(value);
    }

    /// <summary>
    /// Used to read property values.
    /// </summary>
    private T Get<T>([CallerMemberName] string propertyName = "")
    {
        // The storage key is the calling property's name via CallerMemberName, so renaming a
        // property loses access to its stored value.
        return _settingsStorage.Get<T>(propertyName);
    }

    /// <summary>
    /// Used to set property values.
    /// </summary>
    private void Set<T>(T value, [CallerMemberName] string propertyName = "")
    {
        _settingsStorage.Set(propertyName, value);
    }
}
