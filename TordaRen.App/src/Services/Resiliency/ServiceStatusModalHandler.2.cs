/*
 * Opens the service failure modal when the background service is not ready. It checks once at
 * startup, using the health checker's last known status, and again for each running-status message
 * that arrives after startup. Both paths share one check, which suppresses the modal while
 * background processes are closing or the service reports ready, and logs either outcome.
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
/// Handler that has an event hook that when it get's called will show the service failure modal
/// if the service is in a failed state.
/// </summary>
public sealed class ServiceStatusModalHandler : IAfterStartup, IRecipient<ServiceRunningStatusMessage>
{
    private readonly IServiceHealthChecker _serviceHealthChecker;
    private readonly IBackgroundProcessManager _backgroundProcessManager;
    private readonly ILogger<ServiceStatusModalHandler> _logger;
    private readonly IModalService _modalService;
    /// <summary>
    /// Set in OnAfterStartup; messages arriving earlier are dropped, and the startup check reads
    /// the last known status in their place.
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
        _hasStarted = true;

        // Awaited here, so the startup task completes only after the modal task does, unlike the
        // message path.
        await ShowServiceFailureDialogIfNeeded(_serviceHealthChecker.LastServiceStatus, _serviceHealthChecker.IsServiceReady);
    }

    public void Receive(ServiceRunningStatusMessage message)
    {
        if (!_hasStarted)
        {
            return;
        }

        // Receive is synchronous, so the task is discarded and its failures are handed to
        // SafeIgnore.
        _ = ShowServiceFailureDialogIfNeeded(message.Status, message.IsServiceReady).SafeIgnore(_logger);
    }

    private async Task ShowServiceFailureDialogIfNeeded(ServiceStatus serviceStatus, bool isServiceReady)
    {
        // Only show the failure popup when something is actually wrong.
        if (_backgroundProcessManager.IsBackgroundProcessesClosing || isServiceReady)
        {
            // Closing wins over readiness: a not-ready status while processes are closing is still
            // suppressed.
            _logger.LogInformation("Service failure popup suppressed for status {Status} (ready: {IsReady}, shutting down: {IsClosing}).", serviceStatus, isServiceReady, _backgroundProcessManager.IsBackgroundProcessesClosing);
            return;
        }

        _logger.LogInformation("Handling service status change: {Status}. Showing failure popup", serviceStatus);
        // A new modal is requested on each qualifying message.
        await _modalService.ShowModalWindow<ServiceFailureViewModel>();
    }
}
