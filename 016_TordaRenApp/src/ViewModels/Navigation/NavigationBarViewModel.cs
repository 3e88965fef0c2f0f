using TordaRen.App.Messages.Navigation;
using TordaRen.App.Services;
using TordaRen.App.Services.Navigation;
using TordaRen.App.ViewModels.Update;
using TordaRen.Common.Concurrency;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels.Navigation;

/// <summary>
/// The section buttons (map, statistics, profile, settings): a button reopens its section's last
/// screen, and the button of the section reached is the selected one. The update panel sits below
/// them.
/// </summary>
public sealed partial class NavigationBarViewModel(INavigationService navigationService, UpdatePanelViewModel updatePanel)
    : ObservableObject, IRecipient<NavigationResultMessage>
{
    public UpdatePanelViewModel UpdatePanel { get; } = updatePanel;

    [ObservableProperty]
    public partial NavigationButtons SelectedSection { get; private set; }

    [RelayCommand]
    private void NavigateToSection(NavigationButtons section) => navigationService.NavigateToSection(section);

    public void Receive(NavigationResultMessage message)
    {
        UiThreadDispatcher.Post(() => SelectedSection = GeneralNavigationStateHelper.GetNavigationButtonByScreenName(message.Screen));
    }
}
