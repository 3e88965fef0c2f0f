using TordaRen.App.Entities;
using TordaRen.App.ViewModels.Base;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels.Onboarding;

/// <summary>
/// The overlay shown while signed out: a few slides about the app, and sign-in or sign-up in the
/// browser. It closes once the sign-in arrives.
/// </summary>
public sealed partial class OnboardingViewModel(
    IOverlayHost overlayHost,
    IIdentityUrlResolver identityUrlResolver,
    IMessenger messenger)
    : OverlayViewModelBase(overlayHost), IRecipient<UserAuthStateChangedMessage>
{
    public IReadOnlyList<CarouselItem> Slides { get; } =
    [
        new("pack://application:,,,/Resources/Images/Onboarding/Slide1.png", "onboarding_protect_title", "onboarding_protect_description"),
        new("pack://application:,,,/Resources/Images/Onboarding/Slide2.png", "onboarding_locations_title", "onboarding_locations_description"),
        new("pack://application:,,,/Resources/Images/Onboarding/Slide3.png", "onboarding_kill_switch_title", "onboarding_kill_switch_description"),
    ];

    public void Receive(UserAuthStateChangedMessage message)
    {
        if (message.IsLoggedIn)
            Close();
    }

    protected override void OnOpening() => messenger.RegisterAll(this);

    protected override void OnClosed() => messenger.UnregisterAll(this);

    [RelayCommand]
    private void Login() => identityUrlResolver.ResolveLogin();

    [RelayCommand]
    private void Register() => identityUrlResolver.ResolveRegister();
}
