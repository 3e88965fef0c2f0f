/*
 * Runs once at startup and waits up to five seconds for network access. If none arrives, it reads
 * the status last held by the service health checker and opens the ServiceFailureViewModel modal
 * only when that status is not ready. Online starts, and offline starts with a ready service, only
 * log and return.
 */
using System.Diagnostics;
using System;
using System.Threading.Tasks;
using TordaRen.App.Services.Modals;
using TordaRen.App.ViewModels.Resiliency;
using TordaRen.Common.Network;
using TordaRen.Core.Interfaces.Resiliency;
using TordaRen.Lifecycle.Events;
using Microsoft.Extensions.Logging;

namespace TordaRen.App.Services.Startup;

/// <summary>
/// Runs after the app window is visible. Waits a short time for internet connectivity and shows the
/// service failure dialog only when the internet is still not reachable and the service is not running.
/// </summary>
public class AppStartHealthCheckService : IAfterInit
{
    private static readonly TimeSpan NetworkWaitTimeout = TimeSpan.FromSeconds(5);

    private readonly IServiceHealthChecker _serviceHealthChecker;
    private readonly IModalService _modalService;
    private readonly ILogger<AppStartHealthCheckService> _logger;

    public AppStartHealthCheckService(
        IServiceHealthChecker serviceHealthChecker,
        IModalService modalService,
        ILogger<AppStartHealthCheckService> logger) : base()
    {
        _serviceHealthChecker = serviceHealthChecker;
        _modalService = modalService;
        _logger = logger;
    }

    public int Weight => 5;

    public async Task OnAfterInit()
    {
        // Takes the timestamp before the wait so the logs report how long it actually took, which
        // can be less than the timeout.
        var startedAt = Stopwatch.GetTimestamp();

        var isOnline = await InternetConnectivityChecker.WaitForNetworkAsync(NetworkWaitTimeout);
        var waited = Stopwatch.GetElapsedTime(startedAt);

        // Being online ends the check here, whatever the service status is.
        if (isOnline)
        {
            _logger.LogInformation(
                "Startup connectivity check passed after {WaitedMs:F0}ms (timeout {TimeoutMs:F0}ms).",
                waited.TotalMilliseconds, NetworkWaitTimeout.TotalMilliseconds);
            return;
        }

        // Reads the cached status rather than probing again, so the value is whatever the health
        // checker last recorded.
        var serviceStatus = _serviceHealthChecker.LastServiceStatus;
        if (_serviceHealthChecker.IsServiceReady)
        {
            _logger.LogWarning(
                "No internet connectivity after waiting {WaitedMs:F0}ms of {TimeoutMs:F0}ms, but the service is running ({Status}) — continuing without the dialog; pending requests will retry.",
                waited.TotalMilliseconds, NetworkWaitTimeout.TotalMilliseconds, serviceStatus);
            return;
        }

        _logger.LogWarning(
            "No internet connectivity after waiting {WaitedMs:F0}ms of {TimeoutMs:F0}ms and the service is not running ({Status}) — showing the service failure dialog.",
            waited.TotalMilliseconds, NetworkWaitTimeout.TotalMilliseconds, serviceStatus);
        // Awaited, so OnAfterInit completes only when the task from ShowModalWindow completes.
        await _modalService.ShowModalWindow<ServiceFailureViewModel>();
    }
}
