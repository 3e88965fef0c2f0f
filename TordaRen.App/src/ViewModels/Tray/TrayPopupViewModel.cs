using TordaRen.App.ViewModels.VpnConnectionStatusBar;
using TordaRen.Contract.Messages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels.Tray;

/// <summary>
/// The tray popup: the status bar (connect, cancel, pause, resume, disconnect through its states),
/// opening the main window, and quitting the app.
/// </summary>
public sealed partial class TrayPopupViewModel(VpnConnectionStatusBarViewModel statusBar, IMessenger messenger) : ObservableObject
{
    public VpnConnectionStatusBarViewModel StatusBar { get; } = statusBar;

    [RelayCommand]
    private void ShowShell() => messenger.Send(ShowShellMessage.Instance);

    [RelayCommand]
    private void Quit() => messenger.Send(CloseShellMessage.Instance);
}
