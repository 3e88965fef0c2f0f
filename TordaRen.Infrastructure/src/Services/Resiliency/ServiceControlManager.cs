/*
 * Starts the background service through the service controller when it is not running, then waits
 * up to 30 seconds for the Running state. Running returns true at once. Any other status,
 * including StartPending, issues a start and returns the outcome of the wait. Errors are logged
 * and rethrown, so callers still receive the original exception.
 */
using System.ServiceProcess;
using Microsoft.Extensions.Logging;
using TordaRen.Contract.Enums;
using TordaRen.Core.Interfaces;
using TordaRen.Core.Interfaces.Resiliency;

namespace TordaRen.Infrastructure.Services.Resiliency;

/// <summary>
///     Implementation of service control and monitoring operations
/// </summary>
public sealed class ServiceControlManager : IServiceControlManager
{
    private readonly IServiceController _serviceController;
    private readonly ILogger<ServiceControlManager> _logger;
    /// <summary>
    /// Fixed at 30 seconds in the constructor. It bounds only the wait after StartService, not the
    /// start call itself.
    /// </summary>
    private readonly TimeSpan _serviceStartTimeout;

    public ServiceControlManager(
        IServiceController serviceController,
        ILogger<ServiceControlManager> logger)
    {
        _serviceController = serviceController;
        _logger = logger;
        _serviceStartTimeout = TimeSpan.FromSeconds(30);
    }

    /// <summary>
    ///     Attempts to start the service if it's not running
    /// </summary>
    /// <returns>True if service was started successfully or is already running, false otherwise</returns>
    public async Task<bool> TryStart()
    {
        try
        {
            var currentStatus = _serviceController.GetServiceStatus();

            if (currentStatus == ServiceStatus.Running)
            {
                return true;
            }

            _logger.LogInformation("Current service status before start attempt: {CurrentStatus}", currentStatus);


            _serviceController.StartService();
            var success = await _serviceController.WaitForServiceStatus(ServiceControllerStatus.Running, _serviceStartTimeout);
            if (!success)
            {
                // A timeout is logged but not thrown; the caller gets false and decides what to
                // do.
                _logger.LogWarning("Service failed to reach Running state within the timeout period");
            }

            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while starting service");
            throw;
        }
    }
}
