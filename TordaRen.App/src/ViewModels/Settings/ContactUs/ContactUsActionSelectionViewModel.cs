/*
 * Backs the Contact Us menu. IsLoggedIn mirrors the latest UserAuthStateChangedMessage, and the
 * NavigateTo command sends a ContactUsNavigationMessage for whichever ContactUsScreen the view
 * passes as its parameter.
 */
using TordaRen.App.Messages.ContactUs;
using TordaRen.Contract.Entities.Navigation;
using TordaRen.Contract.Messages;
using TordaRen.Core.Extensions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels.Settings.ContactUs;

public sealed partial class ContactUsActionSelectionViewModel :
    ObservableObject,
    IRecipient<UserAuthStateChangedMessage>
{
    private readonly IMessenger _messenger;

    /// <summary>
    /// Only Receive sets this, so it stays false until the first auth message arrives.
    /// </summary>
    [ObservableProperty]
    public partial bool IsLoggedIn { get; private set; }

    public ContactUsActionSelectionViewModel(IMessenger messenger)
    {
        _messenger = messenger;
    }

    public void Receive(UserAuthStateChangedMessage message)
    {
        IsLoggedIn = message.IsLoggedIn;
    }

    [RelayCommand]
    private void NavigateTo(ContactUsScreen navigateToView)
    {
        _messenger.SendOnBackgroundThread(new ContactUsNavigationMessage(navigateToView));
    }
}
