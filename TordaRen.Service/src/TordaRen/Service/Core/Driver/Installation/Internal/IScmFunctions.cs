namespace TordaRen.Service.Core.Driver.Installation.Internal;

internal interface IScmFunctions
{
    IntPtr OpenSCManager(string? machineName, string? databaseName, NativeMethods.ScmAccess access);
    IntPtr OpenService(IntPtr hScManager, string serviceName, NativeMethods.ServiceAccess access);
    IntPtr CreateService(IntPtr hScManager, string serviceName, string displayName, NativeMethods.ServiceAccess access, ServiceType type, ServiceStartType startType, ServiceError errorControl, string binaryPath, string? loadOrderGroup, IntPtr tagId, string? dependencies, string? serviceAccount, string? password);
    bool ChangeServiceConfig(IntPtr hService, string binaryPath);
    bool CloseServiceHandle(IntPtr hObject);
    int GetLastWin32Error();
    /// <summary>
    /// Returns an int status rather than a bool.
    /// </summary>
    int StartService(string serviceName);
}
