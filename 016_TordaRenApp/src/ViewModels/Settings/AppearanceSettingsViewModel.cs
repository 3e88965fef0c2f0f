using TordaRen.App.Appearance;
using TordaRen.Common.Enums;
using TordaRen.Core.Interfaces.Settings;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TordaRen.App.ViewModels.Settings;

/// <summary>
/// The theme: light, dark, or the system's (no preference). A choice is stored and applied at once.
/// </summary>
public sealed partial class AppearanceSettingsViewModel(IAppSettings appSettings, IThemeManager themeManager) : ObservableObject
{
    public IReadOnlyList<ApplicationTheme?> Themes { get; } = [null, ApplicationTheme.Light, ApplicationTheme.Dark];

    public ApplicationTheme? SelectedTheme
    {
        get => appSettings.PreferredApplicationTheme;
        set
        {
            appSettings.PreferredApplicationTheme = value;
            themeManager.SetPreferredTheme(value);
            OnPropertyChanged();
        }
    }
}
