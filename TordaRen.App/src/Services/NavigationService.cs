/*
 * Keeps a per-section history of the last screen shown and turns navigation requests into view
 * models that are sent over the messenger. NavigateTo does the work: it looks up the screen's
 * navigation state and section, records the screen as that section's last one, resolves the
 * workspace and sidebar view models from the container and publishes them in a
 * NavigationResultMessage. NavigateToSection reuses that history, ResetSection drops one entry,
 * and a logout message clears all of it.
 */
using TordaRen.App.Services.Navigation;
using TordaRen.Contract.Entities.Navigation;
using TordaRen.Contract.Messages;
using Autofac;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.ComponentModel;
using TordaRen.App.Messages.Navigation;

namespace TordaRen.App.Services;

public sealed class NavigationService : INavigationService, IRecipient<UserAuthStateChangedMessage>
{
    private readonly IComponentContext _container;
    private readonly IMessenger _messenger;
    private readonly Dictionary<NavigationButtons, GeneralScreens> _lastScreenBySection;

    public NavigationService(IComponentContext container, IMessenger messenger)
    {
        _container = container;
        _messenger = messenger;
        _lastScreenBySection = new Dictionary<NavigationButtons, GeneralScreens>();
    }

    /// <inheritdoc cref="INavigationService.NavigateTo" />
    public void NavigateTo(GeneralScreens screen)
    {
        var navigationState = GeneralNavigationStateHelper.GetNavigationStateByScreenName(screen);
        var section = GeneralNavigationStateHelper.GetNavigationButtonByScreenName(screen);

        // Every navigation overwrites the section's entry, so NavigateToSection later returns to
        // the most recent screen in that section.
        _lastScreenBySection[section] = screen;

        // The view model types come from the navigation state, and both must resolve to
        // ObservableObject or the cast throws.
        var workspaceScreenViewModel = (ObservableObject)_container.Resolve(navigationState.WorkspaceScreenViewModelType);
        var sidebarScreenViewModel = (ObservableObject)_container.Resolve(navigationState.SideBarScreenViewModelType);

        _messenger.Send(new NavigationResultMessage(workspaceScreenViewModel, sidebarScreenViewModel, screen));
    }

    /// <inheritdoc cref="INavigationService.NavigateToSection" />
    public void NavigateToSection(NavigationButtons section)
    {
        // With no recorded screen, such as after ResetSection or a logout, the section's default
        // screen is used.
        var screen = _lastScreenBySection.TryGetValue(section, out var lastScreen)
            ? lastScreen
            : GeneralNavigationStateHelper.GetDefaultScreen(section);

        NavigateTo(screen);
    }

    /// <inheritdoc cref="INavigationService.ResetSection" />
    public void ResetSection(NavigationButtons section) =>
        _lastScreenBySection.Remove(section);

    /// <inheritdoc cref="IRecipient{TMessage}.Receive" />
    public void Receive(UserAuthStateChangedMessage message)
    {
        if (message.IsLoggedIn)
            return;

        // NavigateTo records Map in the history before Clear runs, so Clear also removes that
        // entry and every section starts from its default after logout.
        NavigateTo(GeneralScreens.Map);
        _lastScreenBySection.Clear();
    }
}
