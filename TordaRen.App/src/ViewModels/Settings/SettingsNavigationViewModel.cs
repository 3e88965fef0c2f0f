using TordaRen.App.Services;
using TordaRen.App.Services.Navigation;
using TordaRen.Contract.Entities.Navigation;

namespace TordaRen.App.ViewModels.Settings;

/// <summary>
/// The settings section's side bar: general, auto-connect, split tunnelling, appearance and
/// language, general first.
/// </summary>
public sealed class SettingsNavigationViewModel(INavigationService navigationService)
    : NavigationScreen(navigationService, GeneralScreens.GeneralSettings);
