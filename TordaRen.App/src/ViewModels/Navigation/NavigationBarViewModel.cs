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

    /// <summary>
    /// The position of the selected section's button, in NavigationButtons order.
    /// </summary>
    [ObservableProperty]
    public partial int SelectedIndex { get; private set; }

    [RelayCommand]
    private void NavigateToSection(NavigationButtons section) => navigationService.NavigateToSection(section);

    public void Receive(NavigationResultMessage message)
    {
        UiThreadDispatcher.Post(() => SelectedIndex = (int)GeneralNavigationStateHelper.GetNavigationButtonByScreenName(message.Screen));
    }
}
