/*
 * Status-bar state shown while a VPN disconnect is under way; adds no members.
 */
namespace TordaRen.App.ViewModels.VpnConnectionStatusBar.States;

public sealed class DisconnectingStatusViewModel : StatusBarStateViewModelBase;
