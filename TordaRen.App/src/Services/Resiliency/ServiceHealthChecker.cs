/*
 * Keeps a cached ServiceStatus fresh by combining the service controller's status with an RPC
 * readiness probe, once at startup and then on a 15 second timer. It sends a
 * ServiceRunningStatusMessage only when the status changes or has not yet been sent. Timer ticks
 * and direct calls to UpdateServiceStatusAsync share LastServiceStatus and the notified flag.
 */
using System;
using System.Threading.Tasks;
using System.Timers;
using TordaRen.Common.Extensions;
using TordaRen.Contract.Enums;
using TordaRen.Contract.Extensions;
using TordaRen.Contract.Messages;
using TordaRen.Core.Extensions;
using TordaRen.Core.Interfaces.Resiliency;
using TordaRen.Core.Interfaces.Win32Service;
using TordaRen.Lifecycle.Events;
using TordaRen.Rpc.Contracts;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace TordaRen.App.Services.Resiliency;

/// <summary>
/// Periodically monitors the current service and channel status.
/// Reports status changes via <see cref="ServiceRunningStatusMessage"/>.
/// Exposes the last known status and provides manual refresh capability.
/// </summary>
public class ServiceHealthChecker : IServiceHealthChecker, IAfterInit, IAppEvent
{
    int IAppEvent.Weight => 6;

    private readonly IMessenger _messenger;
    private readonly ILogger<ServiceHealthChecker> _logger;
    private readonly IServiceController _serviceController;
    private readonly IRpcContractController _rpcContractController;
    private readonly System.Timers.Timer _healthCheckTimer;
    /// <summary>
    /// Stays false until the first status is published. This forces the first check to be announced
    /// even if its result equals the default LastServiceStatus.
    /// </summary>
    private bool _statusNotified;

    public ServiceHealthChecker(IMessenger messenger,
        ILogger<ServiceHealthChecker> logger,
        IServiceController serviceController,
        IRpcContractController rpcContractController) : base()
    {
        _messenger = messenger;
        _logger = logger;
        _serviceController = serviceController;
        _rpcContractController = rpcContractController;
        _healthCheckTimer = new System.Timers.Timer(TimeSpan.FromSeconds(15));
    }

    public ServiceStatus LastServiceStatus { get; private set; }
    public bool IsServiceReady => LastServiceStatus.IsServiceReady;

    public async Task OnAfterInit()
    {
        // Each tick starts a check without awaiting it, and the task is handed to SafeIgnore with
        // the logger.
        _healthCheckTimer.Elapsed += (_, _) =>
        {
            _ = UpdateServiceStatusAsync()
                .SafeIgnore(_logger);
        };

        _healthCheckTimer.Start();

        // Runs one check right away so a status exists before the first 15 second tick.
        await UpdateServiceStatusAsync();
    }

    public async Task UpdateServiceStatusAsync()
    {
        var newStatus = await GetServiceAndChannelStatus();

        UpdateServiceStatus(newStatus);
    }

    private void UpdateServiceStatus(ServiceStatus newStatus)
    {
        if (!IsNewOrUnnotifiedStatus(newStatus))
        {
            return;
        }

        _statusNotified = false;

        _logger.LogInformation("Service status changed to {Status}.", newStatus);

        LastServiceStatus = newStatus;
        _statusNotified = true;

        var message = new ServiceRunningStatusMessage(newStatus);
        _messenger.SendOnBackgroundThread(message);
    }

    private bool IsNewOrUnnotifiedStatus(ServiceStatus newStatus)
    {
        // Example: with LastServiceStatus Running and the flag true, another Running result
        // returns false and nothing is sent.
        return newStatus != LastServiceStatus || !_statusNotified;
    }

    private async Task<ServiceStatus> GetServiceAndChannelStatus()
    {
        var serviceStatus = _serviceController
            .GetServiceStatus();

        bool isRunning;
        try
        {
            isRunning = await _rpcContractController
                .IsServiceReady()
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Failed to check if service is ready");

            // If the RPC probe throws, the controller's status is returned as is instead of
            // failing the whole check.
            return serviceStatus;
        }

        // A ready RPC answer becomes Running; otherwise the controller's status stands.
        return isRunning ? ServiceStatus.Running : serviceStatus;
    }
}
