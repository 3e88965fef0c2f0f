using TordaRen.Service.Core.Driver.Installation.Internal;

namespace TordaRen.Service.Core.Driver.Installation;

public interface IDriverInstaller
{
    bool IsInstalled(string serviceName);

    /// <summary>
    /// Creates the driver service from the given configuration.
    /// </summary>
    void Install(DriverServiceConfig driverServiceConfig);

    void StartDriver(string serviceName);
}
