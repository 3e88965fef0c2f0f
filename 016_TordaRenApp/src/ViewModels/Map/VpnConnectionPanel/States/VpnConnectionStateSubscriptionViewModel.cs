using TordaRen.Core.Interfaces;
using CommunityToolkit.Mvvm.Input;

namespace TordaRen.App.ViewModels.Map.VpnConnectionPanel.States;

/// <summary>
/// Signed in without a subscription: connecting needs one, bought on the pricing page.
/// </summary>
public sealed partial class VpnConnectionStateSubscriptionViewModel(IIdentityUrlResolver identityUrlResolver)
    : VpnConnectionStateViewModelBase
{
    [RelayCommand]
    private Task OpenPricing() => identityUrlResolver.ResolvePricing();
}
