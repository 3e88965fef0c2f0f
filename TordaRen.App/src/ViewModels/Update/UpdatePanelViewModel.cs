using TordaRen.App.Services.Update;
using TordaRen.Common.Concurrency;
using TordaRen.Contract.Entities.Update;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Application;
using TordaRen.Core.Interfaces.Update;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels.Update;

/// <summary>
/// The update badge and panel: the update state and download progress as UpdateManagementService
/// reports them; check, download, cancel, and install. Installing hands the verified installer to
/// the service, starts the update stub (which shows the installer's progress and starts the app
/// again), and quits.
/// </summary>
public sealed partial class UpdatePanelViewModel(
    IUpdateManagementService updateManagementService,
    UpdateProcessLauncher updateProcessLauncher,
    IApplicationLifeManager lifeManager)
    : ObservableObject, IRecipient<UpdateStateChangedMessage>, IRecipient<UpdateDownloadProgressMessage>
{
    [ObservableProperty]
    public partial UpdateStatus UpdateStatus { get; private set; }

    [ObservableProperty]
    public partial Version? UpdateVersion { get; private set; }

    /// <summary>
    /// 0 to 100; 0 while the size is unknown.
    /// </summary>
    [ObservableProperty]
    public partial double DownloadProgress { get; private set; }

    public void Receive(UpdateStateChangedMessage message) => UiThreadDispatcher.Post(() =>
    {
        UpdateStatus = message.Status;
        UpdateVersion = message.UpdateVersion;
    });

    public void Receive(UpdateDownloadProgressMessage message) => UiThreadDispatcher.Post(() =>
        DownloadProgress = message.TotalBytes is > 0 ? 100.0 * message.BytesReceived / message.TotalBytes.Value : 0);

    [RelayCommand]
    private Task CheckForUpdate() => updateManagementService.CheckForUpdateAsync();

    [RelayCommand]
    private Task Download() => updateManagementService.DownloadAvailableUpdateAsync();

    [RelayCommand]
    private void CancelDownload() => updateManagementService.CancelDownload();

    [RelayCommand]
    private async Task Install()
    {
        await updateManagementService.StartUpdateAsync();
        updateProcessLauncher.LaunchUpdateStub();
        lifeManager.ShutdownApp();
    }
}
