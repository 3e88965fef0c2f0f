/*
 * Lets a signed-in user delete their account. The DeleteAccount command calls the web API, then
 * sends a ContactUsNavigationMessage for the DeletionConfirmed screen; if the call throws, the
 * error is logged and no navigation message is sent. While IsActive is true, a
 * UserAuthStateChangedMessage reporting logged-out sends the flow back to SelectAction.
 */
using TordaRen.App.Messages.ContactUs;
using TordaRen.App.ViewModels.Base;
using TordaRen.Contract.Entities.Navigation;
using TordaRen.Contract.Messages;
using TordaRen.Core.Extensions;
using TordaRen.Core.Interfaces.Http;
using TordaRen.Core.Interfaces.State;
using TordaRen.Lifecycle.Attributes;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace TordaRen.App.ViewModels.Settings.ContactUs;

[LifecycleScope]
public sealed partial class ContactUsAccountDeletionViewModel(
    IMessenger messenger,
    IWebApiService webApiService,
    IVolatileStateHolder volatileStateHolder,
    ILogger<ContactUsAccountDeletionViewModel> logger) : LifecycleViewModelBase,
    IRecipient<UserAuthStateChangedMessage>
{
    private readonly IMessenger _messenger = messenger;
    private readonly IWebApiService _webApiService = webApiService;
    private readonly IVolatileStateHolder _volatileStateHolder = volatileStateHolder;
    private readonly ILogger<ContactUsAccountDeletionViewModel> _logger = logger;

    public string Username => _volatileStateHolder.Email;

    public void Receive(UserAuthStateChangedMessage message)
    {
        if (IsActive && !message.IsLoggedIn)
        {
            _messenger.SendOnBackgroundThread(new ContactUsNavigationMessage(ContactUsScreen.SelectAction));
        }
    }

    [RelayCommand]
    private async Task DeleteAccount()
    {
        try
        {
            await _webApiService.DeleteAccount().ConfigureAwait(false);
            // This comes after the await, so the confirmation screen is requested only when
            // DeleteAccount completes without throwing.
            _messenger.SendOnBackgroundThread(new ContactUsNavigationMessage(ContactUsScreen.DeletionConfirmed));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while deleting the account.");
        }
    }
}
