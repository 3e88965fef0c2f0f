/*
 * Receives each setting change, with its old and new values, through a single callback.
 */
using TordaRen.Core.Entities.AppSettings;

namespace TordaRen.Core.Interfaces;

public interface ISettingsChangeAware
{
    void OnAppSettingsChanged(SettingsChangedEventArgs e);
}
