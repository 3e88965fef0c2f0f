using System;
using System.Threading.Tasks;
using System.Windows;
using TordaRen.App.ViewModels.Base;
using TordaRen.Contract.Entities.Update;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Settings;
using TordaRen.Core.Interfaces.Update;
using TordaRen.App.Services.Update;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels.Update;

/// <summary>
/// The required update dialog: its version and changelog, the download, and starting the
/// installer with the update stub.
/// </summary>
public sealed partial class AppUpdateDialogViewModel : PopupWindowViewModelBase, IRecipient<UpdateStateChangedMessage>
{
    private readonly IAppSettings _appSettings;
    private readonly IUpdateManagementService _updateManagementService;
    private readonly UpdateProcessLauncher _updateProcessLauncher;

    private UpdateInfo? _updateInfo;


    public AppUpdateDialogViewModel(
        IAppSettings appSettings,
        IUpdateManagementService updateManagementService,
        UpdateProcessLauncher updateProcessLauncher)
    {
        _appSettings = appSettings;
        _updateManagementService = updateManagementService;
        _updateProcessLauncher = updateProcessLauncher;
        UpdateVersionString = string.Empty;
    }

    [ObservableProperty]
    public partial string UpdateVersionString { get; private set; }

    /// <summary>
    /// Valid only after Initialize; reading it before then dereferences null.
    /// </summary>
    public Changelog Changelog => _updateInfo!.Value.Changelog;

    /// <summary>
    /// Raised when the window is closed while the update is still downloading: the download goes
    /// on, and RequiredUpdateModalCoordinator shows the dialog again once it is ready.
    /// </summary>
    public event Action? Deferred;

    [ObservableProperty]
    public partial UpdateStatus Status { get; private set; }

    public void Initialize(UpdateInfo updateInfo)
    {
        _updateInfo = updateInfo;
        var version = updateInfo.Version;
        var updateChannel = _appSettings.UpdateChannel;
        // Stable shows the bare version; other channels append the channel name, for example
        // "2.1.0 [Beta]".
        UpdateVersionString = updateChannel == UpdateChannel.Stable ? $"{version}" : $"{version} [{updateChannel}]";
        OnPropertyChanged(nameof(Changelog));
    }

    public void Receive(UpdateStateChangedMessage message)
    {
        var messageStatus = message.Status;
        
        // Any other status is ignored, leaving the popup as it is.
        if (messageStatus is not (UpdateStatus.Downloading or UpdateStatus.ReadyToInstall))
            return;

        if (messageStatus is UpdateStatus.Downloading)
        {
            Status = messageStatus;
            return;
        }

        // The runner is started elevated with the installer and its checksum; a declined elevation
        // leaves the popup open for another try.
        if (!_updateProcessLauncher.TryLaunchElevatedInstaller())
        {
            Status = UpdateStatus.ReadyToInstall;
            return;
        }

        // The update stub shows the installer's progress and starts the app again at the end.
        _updateProcessLauncher.LaunchUpdateStub();

        // Reached only after the installer has started. Shutdown is marshalled to the UI thread
        // because messages may arrive on another thread.
        var application = Application.Current;
        application.Dispatcher.Invoke(application.Shutdown);
    }
    
    protected override async Task OnPrimaryAction()
    {
        // With status ReadyToInstall, the status is left as is and the file is prepared again for
        // another install attempt.
        if (Status != UpdateStatus.ReadyToInstall)
            Status = UpdateStatus.Downloading;
        await _updateManagementService.PrepareUpdateFileAsync(_updateInfo!.Value);
    }

    /// <summary>
    /// Declining a required update exits the app instead of continuing without it.
    /// </summary>
    protected override Task OnSecondaryAction()
    {
        Application.Current.Shutdown();
        return Task.CompletedTask;
    }

    protected override Task OnModalClosed()
    {
        if (Status == UpdateStatus.Downloading)
        {
            Deferred?.Invoke();
            return Task.CompletedTask;
        }

        Application.Current.Shutdown();
        return Task.CompletedTask;
    }
}
