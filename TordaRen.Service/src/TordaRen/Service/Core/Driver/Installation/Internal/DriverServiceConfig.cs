/*
 * Immutable set of values used to create or update the driver's service entry: its name, display
 * name, start type, error control and the path of the .sys image.
 */
namespace TordaRen.Service.Core.Driver.Installation.Internal;

public readonly struct DriverServiceConfig (string name, string displayName, ServiceStartType startType,
    ServiceError errorControl, string sysPath)
{
    public string Name { get; } = name;
    public string DisplayName { get; } = displayName;
    public ServiceStartType StartType { get; } = startType;
    public ServiceError ErrorControl { get; } = errorControl;
    public string SysPath { get; } = sysPath;
}
