using TordaRen.App.ViewModels.Base;
using TordaRen.Core.Interfaces.Application;
using TordaRen.Core.Interfaces.Win32Service;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;

namespace TordaRen.App.ViewModels.Resiliency;

/// <summary>
/// The VPN service is not running or not ready: start it again (the window closes once it has
/// started), or quit the app.
/// </summary>
public sealed partial class ServiceFailureViewModel(
    IServiceController serviceController,
    IApplicationLifeManager lifeManager,
    ILogger<ServiceFailureViewModel> logger) : DialogViewModelBase
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);

    [ObservableProperty]
    public partial bool HasStartFailed { get; private set; }

    protected override async Task OnPrimaryAction()
    {
        HasStartFailed = false;
        try
        {
            await serviceController.StartService(StartTimeout);
            Close();
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to start the VPN service");
            HasStartFailed = true;
        }
    }

    protected override Task OnSecondaryAction()
    {
        Close();
        lifeManager.ShutdownApp();
        return Task.CompletedTask;
    }
}
