/*
 * An async settings load plus a generic get and set by string key.
 */
namespace TordaRen.Core.Interfaces.Settings;

public interface ISettingsStorage
{
    Task LoadSettings();
    T Get<T>(string key);
    void Set<T>(string key, T value);
}
