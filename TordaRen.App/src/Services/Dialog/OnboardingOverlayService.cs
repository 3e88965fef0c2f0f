using TordaRen.App.Services.Modals;
using TordaRen.App.ViewModels.Onboarding;
using TordaRen.Common.Extensions;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Authentication;
using TordaRen.Lifecycle.Events;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace TordaRen.App.Services.Dialog;

/// <summary>
/// Shows the onboarding overlay on launch for unauthenticated users,
/// and re-shows it on logout so the user is guided to log in again.
/// </summary>
public sealed class OnboardingOverlayService(
    IModalService modalService,
    IUserAuthInfoStorage userAuthInfoStorage,
    ILogger<OnboardingOverlayService> logger
)
    : IAfterStartup, IRecipient<UserAuthStateChangedMessage>
{
    private bool _started;

    /// <inheritdoc/>
    public Task OnAfterStartup()
    {
        // Set first so a logout message arriving after this point re-shows the overlay.
        _started = true;

        // A missing stored token counts as signed out; the overlay is not awaited, so startup
        // continues while it is shown.
        if (userAuthInfoStorage.GetAuthToken() is null)
        {
            modalService.ShowOverlay<OnboardingViewModel>().SafeIgnore(logger, LogLevel.Error);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public void Receive(UserAuthStateChangedMessage message)
    {
        // Logout notifications before startup are ignored; the launch check covers that state.
        // Login messages never close the overlay here.
        if (!message.IsLoggedIn && _started)
        {
            modalService.ShowOverlay<OnboardingViewModel>().SafeIgnore(logger, LogLevel.Error);
        }
    }
}
