using TordaRen.Core.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TordaRen.App.ViewModels.Settings;

/// <summary>
/// The side bar shown while signed out: sign-in and sign-up open in the browser, and the result
/// comes back to the app through its link and the single-instance pipe.
/// </summary>
public sealed partial class LoginViewModel(IIdentityUrlResolver identityUrlResolver) : ObservableObject
{
    [RelayCommand]
    private void Login() => identityUrlResolver.ResolveLogin();

    [RelayCommand]
    private void Register() => identityUrlResolver.ResolveRegister();
}
