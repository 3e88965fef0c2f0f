/*
 * Navigation contract for opening general screens and for opening or resetting sections named by
 * NavigationButtons.
 */
using TordaRen.App.Services.Navigation;
using TordaRen.Contract.Entities.Navigation;

namespace TordaRen.App.Services;

public interface INavigationService
{
    void NavigateTo(GeneralScreens screen);

    void NavigateToSection(NavigationButtons section);

    void ResetSection(NavigationButtons section);
}
