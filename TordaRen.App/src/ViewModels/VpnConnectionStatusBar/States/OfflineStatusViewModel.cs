namespace TordaRen.App.ViewModels.VpnConnectionStatusBar.States;

/// <summary>
/// Disconnected and without internet access: nothing can be connected until the network is back.
/// </summary>
public sealed class OfflineStatusViewModel : StatusBarStateViewModelBase;
