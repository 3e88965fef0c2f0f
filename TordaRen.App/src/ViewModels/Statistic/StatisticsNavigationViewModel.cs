using TordaRen.App.Services;
using TordaRen.App.Services.Navigation;
using TordaRen.Contract.Entities.Navigation;

namespace TordaRen.App.ViewModels.Statistic;

/// <summary>
/// The statistics section's side bar; its one screen is the week's statistics.
/// </summary>
public sealed class StatisticsNavigationViewModel(INavigationService navigationService)
    : NavigationScreen(navigationService, GeneralScreens.Statistics);
