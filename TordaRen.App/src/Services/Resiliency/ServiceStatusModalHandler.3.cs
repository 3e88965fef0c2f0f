/*
 * Shows a service-failure dialog when the background service reports a status other than Running
 * or Starting. At startup it checks the health checker's last known status once, then sets a flag
 * so that later ServiceRunningStatusMessage notifications are acted on. Messages that arrive
 * before then are dropped. Both paths share one check, which skips the dialog while background
 * processes are closing or the service is restarting.
 */
using TordaRen.App.Interfaces;
using TordaRen.App.ViewModels.Resiliency;
using TordaRen.Common.Extensions;
using TordaRen.Contract.Enums;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Resiliency;
using TordaRen.Infrastructure.Grpc;
using TordaRen.Lifecycle.Events;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace TordaRen.App.Services.Resiliency;

/// <summary>
/// Handler that uses IServiceHealthChecker to
/// display service status dialog in case of service stoppage.
/// </summary>
public sealed class ServiceStatusModalHandler : IAfterStartup, IRecipient<ServiceRunningStatusMessage>
{
    private readonly IServiceHealthChecker _serviceHealthChecker;
    private readonly IBackgroundProcessManager _backgroundProcessManager;
    private readonly ILogger<ServiceStatusModalHandler> _logger;
    private readonly IModalService _modalService;

    /// <summary>
    /// Stays false until the startup check's awaited call has returned, so status messages received
    /// during startup never open a second dialog.
    /// </summary>
    private bool _hasStarted;

    public ServiceStatusModalHandler(
        IServiceHealthChecker serviceHealthChecker,
        IBackgroundProcessManager backgroundProcessManager,
        ILogger<ServiceStatusModalHandler> logger,
        IModalService modalService)
    {
        _serviceHealthChecker = serviceHealthChecker;
        _backgroundProcessManager = backgroundProcessManager;
        _logger = logger;
        _modalService = modalService;
    }

    public async Task OnAfterStartup()
    {
        await ShowServiceFailureDialogIfNeeded(_serviceHealthChecker.LastServiceStatus);
        _hasStarted = true;
    }

    public void Receive(ServiceRunningStatusMessage message)
    {
        if (!_hasStarted)
        {
            return;
        }

        // Receive returns void, so the dialog task is not awaited here and is handed to SafeIgnore
        // together with the logger.
        ShowServiceFailureDialogIfNeeded(message.Status).SafeIgnore(_logger);
    }

    private async Task ShowServiceFailureDialogIfNeeded(ServiceStatus serviceStatus)
    {
        // A status other than Running or Starting still shows nothing while a shutdown or restart
        // is in progress, because those states are expected to stop the service.
        var shouldIgnore = _backgroundProcessManager.IsBackgroundProcessesClosing ||
                           _serviceHealthChecker.ServiceIsRestarting ||
                           serviceStatus is ServiceStatus.Running or ServiceStatus.Starting;

        if (shouldIgnore)
        {
            return;
        }

        _logger.LogInformation("Handling service status change: {Status}. Showing failure popup", serviceStatus);
        await _modalService.ShowDialogAsync<ServiceFailureViewModel>(null);
    }
}
