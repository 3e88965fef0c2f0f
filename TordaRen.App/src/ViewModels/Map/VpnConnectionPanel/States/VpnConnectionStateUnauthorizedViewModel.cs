using TordaRen.Core.Interfaces;
using CommunityToolkit.Mvvm.Input;

namespace TordaRen.App.ViewModels.Map.VpnConnectionPanel.States;

/// <summary>
/// Signed out: connecting needs a sign-in or a new account, both in the browser.
/// </summary>
public sealed partial class VpnConnectionStateUnauthorizedViewModel(IIdentityUrlResolver identityUrlResolver)
    : VpnConnectionStateViewModelBase
{
    [RelayCommand]
    private void Login() => identityUrlResolver.ResolveLogin();

    [RelayCommand]
    private void Register() => identityUrlResolver.ResolveRegister();
}
