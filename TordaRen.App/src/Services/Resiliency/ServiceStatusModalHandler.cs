using TordaRen.App.Services.Modals;
using TordaRen.App.ViewModels.Resiliency;
using TordaRen.Common.Extensions;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Resiliency;
using TordaRen.Lifecycle.Events;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace TordaRen.App.Services.Resiliency;

/// <summary>
/// Shows the service failure modal dialog when the service is not ready.
/// </summary>
public sealed class ServiceStatusModalHandler(
    IServiceHealthChecker serviceHealthChecker,
    IBackgroundProcessManager backgroundProcessManager,
    ILogger<ServiceStatusModalHandler> logger,
    IModalService modalService
)
    : IAfterStartup, IRecipient<ServiceRunningStatusMessage>
{
    private bool _hasStarted;

    /// <inheritdoc/>
    public async Task OnAfterStartup()
    {
        // Set before the initial check so status messages arriving while the modal is awaited are
        // no longer ignored.
        _hasStarted = true;
        await ShowServiceFailureDialogIfNeeded(
            serviceHealthChecker.LastServiceStatus,
            serviceHealthChecker.IsServiceReady
        );
    }

    /// <inheritdoc/>
    public void Receive(ServiceRunningStatusMessage message)
    {
        // Ignore status notifications before startup has completed; the initial check in
        // OnAfterStartup will handle the current state.
        if (!_hasStarted)
        {
            return;
        }

        // Fire-and-forget because Receive is synchronous; faults are logged instead of going
        // unobserved.
        ShowServiceFailureDialogIfNeeded(message.Status, message.IsServiceReady)
            .SafeIgnore(logger, LogLevel.Error);
    }

    private async Task ShowServiceFailureDialogIfNeeded(
        Contract.Enums.ServiceStatus serviceStatus,
        bool isServiceReady
    )
    {
        // Suppress the failure popup while background processes are closing
        // or when the service is ready.
        if (backgroundProcessManager.IsBackgroundProcessesClosing || isServiceReady)
        {
            logger.LogInformation(
                "Service failure popup suppressed for status {Status} (ready: {IsReady}, shutting down: {IsClosing}).",
                serviceStatus,
                isServiceReady,
                backgroundProcessManager.IsBackgroundProcessesClosing
            );
            return;
        }

        logger.LogInformation(
            "Handling service status change: {Status}. Showing failure popup",
            serviceStatus
        );
        await modalService.ShowModalWindow<ServiceFailureViewModel>();
    }
}
