using TordaRen.App.Appearance;
using TordaRen.Common.Enums;
using TordaRen.Core.Interfaces.Settings;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TordaRen.App.ViewModels.Settings;

/// <summary>
/// The theme: the system's (no preference), light or dark, in that order. A choice is stored and
/// applied at once.
/// </summary>
public sealed class AppearanceSettingsViewModel(IAppSettings appSettings, IThemeManager themeManager) : ObservableObject
{
    private static readonly ApplicationTheme?[] Themes = [null, ApplicationTheme.Light, ApplicationTheme.Dark];

    public int SelectedIndex
    {
        get => Array.IndexOf(Themes, appSettings.PreferredApplicationTheme);
        set
        {
            appSettings.PreferredApplicationTheme = Themes[value];
            themeManager.SetPreferredTheme(Themes[value]);
            OnPropertyChanged();
        }
    }
}
