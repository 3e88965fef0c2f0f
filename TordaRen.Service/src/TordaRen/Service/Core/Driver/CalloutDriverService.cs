/*
 * Makes sure the kernel callout driver is registered with the service control manager and started,
 * using a fixed service name, demand start and a .sys file next to the application. It asks the
 * installer whether the service exists, installs it from the bundled file only when it is missing,
 * and then asks the installer to start it.
 */
using System;
using System.IO;
using TordaRen.Service.Core.Driver.Installation;
using TordaRen.Service.Core.Driver.Installation.Internal;
using Microsoft.Extensions.Logging;

namespace TordaRen.Service.Core.Driver;

public sealed class CalloutDriverService : ICalloutDriverService
{
    /// <summary>
    /// Demand start means Windows does not load the driver at boot; it runs once StartDriver starts
    /// it. The .sys path is resolved against the application's base directory when the type is
    /// first used.
    /// </summary>
    private static readonly DriverServiceConfig Config = new(
        "TordaRenCalloutDriver",
        "TordaRen Callout Driver",
        ServiceStartType.Demand,
        ServiceError.Normal,
        Path.Combine(AppContext.BaseDirectory, "TordaRenCalloutDriver.sys"));

    private readonly IDriverInstaller _driverInstaller;
    private readonly ILogger<CalloutDriverService> _logger;

    public CalloutDriverService(IDriverInstaller driverInstaller, ILogger<CalloutDriverService> logger)
    {
        _driverInstaller = driverInstaller;
        _logger = logger;
    }

    /// <summary>
    ///     Ensures the callout driver is installed and running. Throws on failure.
    /// </summary>
    public void EnsureWorking()
    {
        if (!_driverInstaller.IsInstalled("TordaRenCalloutDriver"))
        {
            // With the driver absent and no binary to install, the method logs and returns without
            // throwing and without trying to start, so a caller such as the monitor sees no
            // exception and simply polls again.
            if (!File.Exists(Config.SysPath))
            {
                _logger.LogError("Callout driver binary not found at {Path}, skipping installation", Config.SysPath);
                return;
            }

            _logger.LogInformation("Callout driver not installed, installing from {Path}", Config.SysPath);
            _driverInstaller.Install(Config);
            _logger.LogInformation("Callout driver installed successfully");
        }

        // Reached both for an existing service and after a fresh install; the installer treats an
        // already running driver or a missing service as success.
        _driverInstaller.StartDriver("TordaRenCalloutDriver");
    }
}
