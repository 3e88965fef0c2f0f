/*
 * Decides what the sidebar panel shows. On each navigation result it remembers the screen and
 * shows that screen's panel. It shows the login view instead when the user is logged out and the
 * screen is not Map. When the user logs in, it navigates to the remembered screen again. Both
 * handlers post their work through UiThreadDispatcher instead of changing state inline.
 */
using TordaRen.App.Messages.Navigation;
using TordaRen.App.Services;
using TordaRen.App.ViewModels.Base;
using TordaRen.App.ViewModels.Navigation;
using TordaRen.App.ViewModels.Settings;
using TordaRen.Common.Concurrency;
using TordaRen.Contract.Entities.Navigation;
using TordaRen.Contract.Messages;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels;

public sealed class SideBarPanelViewModel : SingleItemHostViewModelBase,
    IRecipient<NavigationResultMessage>,
    IRecipient<UserAuthStateChangedMessage>
{
    private readonly LoginViewModel _loginViewModel;
    private readonly INavigationService _navigationService;

    /// <summary>
    /// Both fields are written only inside posted callbacks. MustNavigateToLogin reads them there
    /// as well.
    /// </summary>
    private bool _isLoggedIn;
    private GeneralScreens _currentScreen;

    public SideBarPanelViewModel(
        NavigationBarViewModel navigationBarViewModel,
        LoginViewModel loginViewModel,
        INavigationService navigationService)
    {
        _loginViewModel = loginViewModel;
        _navigationService = navigationService;
        NavigationBar = navigationBarViewModel;
    }

    public NavigationBarViewModel NavigationBar { get; }

    public void Receive(NavigationResultMessage message)
    {
        UiThreadDispatcher.Post(() =>
        {
            _currentScreen = message.Screen;
            // The screen is stored first, so the login check uses the new screen and not the
            // previous one.
            SetItem(MustNavigateToLogin() ? _loginViewModel : message.SideBarPanel);
        });
    }

    public void Receive(UserAuthStateChangedMessage message)
    {
        UiThreadDispatcher.Post(() =>
        {
            _isLoggedIn = message.IsLoggedIn;
            if (MustNavigateToLogin())
            {
                SetItem(_loginViewModel);
            }
            else
            {
                // Instead of setting the panel directly, the last screen is navigated to again, so
                // its panel comes from the normal navigation path.
                _navigationService.NavigateTo(_currentScreen);
            }
        });
    }

    /// <summary>
    /// Example: logged out on Map gives false, and the screen's panel is shown. Logged out on any
    /// other screen gives true, and the login view is shown. When logged in, it is always false.
    /// </summary>
    private bool MustNavigateToLogin() => !_isLoggedIn && _currentScreen != GeneralScreens.Map;
}
