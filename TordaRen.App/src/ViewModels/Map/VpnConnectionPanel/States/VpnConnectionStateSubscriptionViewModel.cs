using TordaRen.App.Services.Modals;
using TordaRen.App.ViewModels.Subscription;
using CommunityToolkit.Mvvm.Input;

namespace TordaRen.App.ViewModels.Map.VpnConnectionPanel.States;

/// <summary>
/// Signed in without a subscription: connecting needs one, which the no-subscription dialog offers
/// on the pricing page.
/// </summary>
public sealed partial class VpnConnectionStateSubscriptionViewModel(IModalService modalService)
    : VpnConnectionStateViewModelBase
{
    [RelayCommand]
    private Task OpenPricing() => modalService.ShowModalWindow<NoSubscriptionDialogViewModel>();
}
