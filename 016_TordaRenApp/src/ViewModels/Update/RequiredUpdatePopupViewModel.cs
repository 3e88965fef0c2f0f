using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using TordaRen.App.ViewModels.Base;
using TordaRen.App.Windows;
using TordaRen.Common.AppPaths;
using TordaRen.Common.FileSystem;
using TordaRen.Contract.Entities.Update;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces;
using TordaRen.Infrastructure.Services.Update;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels.Update;

/// <summary>
/// ViewModel for the required update popup, handling update checks, downloads, and installation.
/// </summary>
public sealed partial class RequiredUpdatePopupViewModel : PopupWindowViewModelBase, IRecipient<UpdateStateChangedMessage>
{
    /// <summary>
    /// Win32 error code raised by Process.Start when the user declines the elevation prompt.
    /// </summary>
    private const int ERROR_CANCELLED = 1223;

    private readonly IAppSettings _appSettings;
    private readonly IUpdateManagementService _updateManagementService;
    private readonly IAppPathsProvider _appPathsProvider;
    private readonly IFileLockService _fileLockService;

    private UpdateInfo? _updateInfo;


    public RequiredUpdatePopupViewModel(
        IAppSettings appSettings,
        IUpdateManagementService updateManagementService,
        IAppPathsProvider appPathsProvider,
        IFileLockService fileLockService)
    {
        _appSettings = appSettings;
        _updateManagementService = updateManagementService;
        _appPathsProvider = appPathsProvider;
        _fileLockService = fileLockService;
        UpdateVersionString = string.Empty;
    }

    [ObservableProperty]
    public partial string UpdateVersionString { get; private set; }

    /// <summary>
    /// Valid only after Initialize; reading it before then dereferences null.
    /// </summary>
    public ChangelogEntry[] Changelog => _updateInfo!.Changelog;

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
        if (messageStatus is not (UpdateStatus.Downloading or UpdateStatus.Extracting or UpdateStatus.Complete))
            return;

        if (messageStatus is UpdateStatus.Downloading or UpdateStatus.Extracting)
        {
            Status = messageStatus;
            return;
        }

        if (message.Status == UpdateStatus.Complete)
        {
            var updateFilePath = _updateManagementService.LatestUpdateInstallerPath!;    
            // The installer is unlocked so the elevated runner can open it; it is locked again if
            // elevation is declined.
            _fileLockService.UnlockFile(updateFilePath);

            var startInfo = new ProcessStartInfo
            {
                FileName = _appPathsProvider.UpdateRunnerExecutablePath,
                ArgumentList = { updateFilePath },
                UseShellExecute = true,
                Verb = "runas",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            
            try
            {
                Process.Start(startInfo);
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == ERROR_CANCELLED)
            {
                _fileLockService.LockFile(updateFilePath);
                Status = UpdateStatus.Complete;
                return;
            }
            
            var launcherExecutablePath = _appPathsProvider.LauncherExecutablePath;

            // The launcher path comes first and is followed by the optional theme, so the
            // relaunched client keeps the user's theme.
            var argumentList = new List<string> { launcherExecutablePath };
            if (_appSettings.PreferredApplicationTheme is { } theme)
            {
                argumentList.Add("--theme");
                argumentList.Add(theme.ToString());
            }
            
            Process.Start(_appPathsProvider.UpdateStubExecutablePath, argumentList);
        }

        // Reached only after a Complete message has started the installer. Shutdown is marshalled
        // to the UI thread because messages may arrive on another thread.
        var application = Application.Current;
        application.Dispatcher.Invoke(application.Shutdown);
    }
    
    protected override async Task OnPrimaryAction()
    {
        // With status Complete, the status is left as is and the file is prepared again for
        // another install attempt.
        if (Status != UpdateStatus.Complete)
            Status = UpdateStatus.Downloading;
        await _updateManagementService.PrepareUpdateFileAsync(_updateInfo!);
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
        Application.Current.Shutdown();
        return Task.CompletedTask;
    }
}
