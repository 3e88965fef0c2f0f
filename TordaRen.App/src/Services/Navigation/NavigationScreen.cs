/*
 * Base for section screens that remember which general screen is current and skip navigation
 * requests for that screen. They reset the selected index to the first item whenever a navigation
 * result reports the section's default screen.
 */
using TordaRen.App.Messages.Navigation;
using TordaRen.Contract.Entities.Navigation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.Services.Navigation;

public abstract partial class NavigationScreen : ObservableObject, IRecipient<NavigationResultMessage>
{
    private readonly INavigationService _navigationService;
    private GeneralScreens _currentScreen;

    protected NavigationScreen(INavigationService navigationService, GeneralScreens defaultScreen)
    {
        _navigationService = navigationService;
        DefaultMainScreen = defaultScreen;
        _currentScreen = defaultScreen;
    }

    private GeneralScreens DefaultMainScreen { get; }

    [ObservableProperty]
    public partial int SelectedIndex { get; set; }

    [RelayCommand]
    private void NavigateTo(GeneralScreens screen)
    {
        // Compares against the screen last reported by a NavigationResultMessage, so the service
        // is not asked to reopen the screen already shown.
        if (_currentScreen == screen)
        {
            return;
        }

        _navigationService.NavigateTo(screen);
    }

    public void Receive(NavigationResultMessage message)
    {
        _currentScreen = message.Screen;

        if (message.Screen == DefaultMainScreen)
        {
            // Only the default screen resets the index; results for other screens leave
            // SelectedIndex unchanged.
            SelectedIndex = 0;
        }
    }
}
