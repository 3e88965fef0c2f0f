/*
 * Backs the screen shown after an account deletion is confirmed; its one command leaves contact-us
 * for the profile overview and returns the contact-us flow to its start.
 */
using TordaRen.App.Messages.ContactUs;
using TordaRen.App.Services;
using TordaRen.App.Services.Navigation;
using TordaRen.Contract.Entities.Navigation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels.Settings.ContactUs;

public sealed partial class ContactUsDeletionConfirmedViewModel(INavigationService navigationService, IMessenger messenger) : ObservableObject
{
    private readonly INavigationService _navigationService = navigationService;
    
    private readonly IMessenger _messenger = messenger;

    [RelayCommand]
    private void ReturnToHomepage()
    {
        _navigationService.NavigateTo(GeneralScreens.ProfileOverview);
        _navigationService.ResetSection(NavigationButtons.Profile);
        // With resetHistory true, the contact-us host clears its back and forward stacks before
        // showing SelectAction, so the next visit starts with no history.
        _messenger.Send(new ContactUsNavigationMessage(
            ContactUsScreen.SelectAction,
            resetHistory: true));
    }
}
