/*
 * Status-bar state shown while a connection attempt is cancelled; adds no members.
 */
namespace TordaRen.App.ViewModels.VpnConnectionStatusBar.States;

public sealed class CancellingConnectionStatusViewModel : StatusBarStateViewModelBase;
