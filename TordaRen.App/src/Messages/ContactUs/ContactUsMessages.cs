/*
 * Messages sent through the messenger to steer the contact-us host: one names a target screen and
 * whether to clear history, the other asks it to step back.
 */
using TordaRen.Contract.Entities.Navigation;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace TordaRen.App.Messages.ContactUs;

public class ContactUsNavigationMessage(ContactUsScreen screen = ContactUsScreen.SelectAction, bool resetHistory = false) : ValueChangedMessage<(ContactUsScreen Screen, bool ResetHistory)>((screen, resetHistory))
{
    public ContactUsScreen Screen { get; } = screen;
    
    public bool ResetHistory { get; } = resetHistory;
}

public class ContactUsGoBackMessage();
