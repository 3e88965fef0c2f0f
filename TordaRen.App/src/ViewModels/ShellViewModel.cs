/*
 * Root view model of the main window. It exposes the status bar, workspace, sidebar, tray and
 * overlay host it receives through the constructor. Initialize must be called to show the Map
 * screen and activate the status bar. Messenger messages set the loaded and darkened flags,
 * forward show requests to a callback the view supplies, and close the application. Shutdown is
 * requested at most once, whether it comes from the message or from the command.
 */
using TordaRen.App.Services;
using TordaRen.Contract.Entities.Navigation;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Application;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Diagnostics.CodeAnalysis;

namespace TordaRen.App.ViewModels;

public sealed partial class ShellViewModel : ObservableObject,
    IRecipient<MainContentLoadedMessage>,
    IRecipient<ShowShellMessage>,
    IRecipient<CloseShellMessage>,
    IRecipient<DarkenMainWindowMessage>
{
    private readonly INavigationService _navigationService;
    private readonly IApplicationLifeManager _lifeManager;
    /// <summary>
    /// Set before the first shutdown request, so repeated close messages or command invocations do
    /// not call ShutdownApp again.
    /// </summary>
    private bool _isClosing;

    public ShellViewModel(
        VpnConnectionStatusBar.VpnConnectionStatusBarViewModel vpnConnectionStatusBarViewModel,
        WorkspacePanelViewModel workspacePanelViewModel,
        SideBarPanelViewModel sideBarPanelViewModel,
        Tray.TrayIconViewModel trayIconViewModel,
        OverlayHost overlayHost,
        INavigationService navigationService,
        IApplicationLifeManager lifeManager)
    {
        _navigationService = navigationService;
        _lifeManager = lifeManager;
        VpnConnectionStatusBarViewModel = vpnConnectionStatusBarViewModel;
        WorkspacePanel = workspacePanelViewModel;
        SideBarPanel = sideBarPanelViewModel;
        TrayIcon = trayIconViewModel;
        OverlayHost = overlayHost;
    }

    public VpnConnectionStatusBar.VpnConnectionStatusBarViewModel VpnConnectionStatusBarViewModel { get; }
    public WorkspacePanelViewModel WorkspacePanel { get; }
    public SideBarPanelViewModel SideBarPanel { get; }
    public Tray.TrayIconViewModel TrayIcon { get; }
    public OverlayHost OverlayHost { get; }

    [ObservableProperty]
    public partial bool IsMainContentLoaded { get; private set; }

    [ObservableProperty]
    public partial bool IsDarken { get; private set; }

    /// <summary>
    /// The view assigns this. While it is null, ShowShellMessage is ignored.
    /// </summary>
    public Action? ShowShellRequested { get; set; }

    /// <summary>
    /// Sets the starting screen to Map first, and only then activates the status bar.
    /// </summary>
    public void Initialize()
    {
        _navigationService.NavigateTo(GeneralScreens.Map);
        VpnConnectionStatusBarViewModel.Activate();
    }

    public void Receive(MainContentLoadedMessage message)
    {
        IsMainContentLoaded = true;
    }

    /// <summary>
    /// Only forwards the request. Showing the window is left to whatever delegate is assigned.
    /// </summary>
    public void Receive(ShowShellMessage message)
    {
        ShowShellRequested?.Invoke();
    }

    public void Receive(CloseShellMessage message)
    {
        CloseAppIfNeeded();
    }

    public void Receive(DarkenMainWindowMessage message)
    {
        IsDarken = message.IsDarken;
    }

    /// <summary>
    /// The generated command and the CloseShellMessage handler both go through this method, so they
    /// share the same guard.
    /// </summary>
    [RelayCommand]
    private void CloseAppIfNeeded()
    {
        if (_isClosing)
            return;

        _isClosing = true;
        _lifeManager.ShutdownApp();
    }
}
