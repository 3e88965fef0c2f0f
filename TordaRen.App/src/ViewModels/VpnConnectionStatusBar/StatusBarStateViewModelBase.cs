using TordaRen.App.ViewModels.Base;

namespace TordaRen.App.ViewModels.VpnConnectionStatusBar;

/// <summary>
/// One state of the status bar; VpnConnectionStatusBarViewModel shows the one that fits the
/// connection and the network.
/// </summary>
public abstract class StatusBarStateViewModelBase : LifecycleViewModelBase;
