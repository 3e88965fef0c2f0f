using TordaRen.App.Services;
using TordaRen.App.Services.Navigation;
using TordaRen.Contract.Entities.Navigation;

namespace TordaRen.App.ViewModels.Settings;

/// <summary>
/// The profile section's side bar: overview, refer a friend and contact us, overview first.
/// </summary>
public sealed class ProfileNavigationViewModel(INavigationService navigationService)
    : NavigationScreen(navigationService, GeneralScreens.ProfileOverview);
