/*
 * If background processes are not allowed, shutdown flags that they are closing and asks the
 * settings manager to stop the "tordarenvpn-service" service. A change to that setting sets the
 * same service's start type.
 */
using TordaRen.Common.Extensions;
using TordaRen.Core.Interfaces;
using TordaRen.Core.Interfaces.Resiliency;
using TordaRen.Lifecycle.Events;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Services.Resiliency;

public partial class BackgroundProcessManager(
    IAppSettings appSettings,
    IServiceSettingsManager settingsServiceClient,
    ILogger<BackgroundProcessManager> logger)
        : IBackgroundProcessManager, IBeforeShutdown
{
    private readonly IAppSettings _appSettings = appSettings;

    private readonly IServiceSettingsManager _settingsServiceClient = settingsServiceClient;

    private readonly ILogger<BackgroundProcessManager> _logger = logger;

    public Task OnBeforeShutdown()
    {
        if (!_appSettings.AllowBackgroundProcesses)
        {
            // The flag is set before the stop request is issued.
            IsBackgroundProcessesClosing = true;
            // The stop request is not awaited, so shutdown does not wait on the service.
            _ = _settingsServiceClient.StopService("tordarenvpn-service").SafeIgnore(_logger);
        }

        return Task.CompletedTask;
    }

    public async Task OnAllowBackgroundProcessesChanged(bool allowBackgroundProcesses)
    {
        // The setting's value is passed straight through as the service's start type.
        await _settingsServiceClient.SetStartType("tordarenvpn-service", allowBackgroundProcesses);
    }
}
