/*
 * Exposes two boolean service settings, each kept in the settings storage under a key equal to its
 * property name, which the caller-name attribute passes to the private Get and Set helpers.
 */
using System.Runtime.CompilerServices;
using TordaRen.Core.Settings;

namespace TordaRen.Service.Settings;

public class ServiceSettingManager : IServiceSettingManager
{
    private readonly ISettingsStorage _storage;

    public ServiceSettingManager(ISettingsStorage storage)
    {
        _storage = storage;
    }

    public bool SendCrashReports
    {
        get => Get<bool>();
        set => Set(value);
    }

    public bool KillSwitchEnabled
    {
        get => Get<bool>();
        set => Set(value);
    }

    /// <summary>
    /// Renaming a property changes its storage key.
    /// </summary>
    private T Get<T>([CallerMemberName] string propertyName = "")
    {
        return _storage.Get<T>(propertyName);
    }

    private void Set<T>(T value, [CallerMemberName] string propertyName = "")
    {
        _storage.Set(propertyName, value);
    }
}
