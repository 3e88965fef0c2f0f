using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace TordaRen.Service.Core.Driver.Installation.Internal;

/// <summary>
/// Native Windows structures and functions for service management
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Win32 error returned by OpenService when no service of that name is registered.
    /// </summary>
    internal const int ErrorServiceDoesNotExist = 0x424; //1060
    /// <summary>
    /// Starting a service that is already running fails with this error.
    /// </summary>
    internal const int ErrorServiceAlreadyRunning = 0x420;
    /// <summary>
    /// The driver image hash did not validate, so the loader refused it.
    /// </summary>
    internal const int ErrorInvalidImageHash = 0x241;

    /// <summary>
    /// SetLastError is needed so the GetLastWin32Error call made right after each failure reads the
    /// code from that call.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr OpenSCManager(string? machineName, string? databaseName, ScmAccess access);

    [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr OpenService(IntPtr hScManager, string serviceName, ServiceAccess access);

    [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr CreateService(IntPtr hScManager, string serviceName, string displayName, ServiceAccess access, ServiceType type, ServiceStartType startType, ServiceError errorControl, string binaryPath, string? loadOrderGroup, IntPtr tagId, string? dependencies, string? serviceAccount, string? password);

    [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle", SetLastError = true)]
    internal static extern bool CloseServiceHandle(IntPtr hObject);

    /// <summary>
    /// The NoChange enum values let a caller update only the binary path and leave type, start and
    /// error settings as they are.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool ChangeServiceConfig(IntPtr hService, ServiceType serviceType, ServiceStartType startType, ServiceError errorControl, string? binaryPath, string? loadOrderGroup, IntPtr tagId, string? dependencies, string? serviceAccount, string? password, string? displayName);

    [DllImport("advapi32.dll", EntryPoint = "StartServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool StartService(IntPtr hService, uint numArgs, string?[]? args);

    #region Enums

    /// <summary>
    /// Values are Win32 access masks and can be combined with bitwise OR.
    /// </summary>
    [Flags]
    internal enum ScmAccess : uint
    {
        Connect = 0x0001,
        CreateService = 0x0002,
    }

    [Flags]
    internal enum ServiceAccess : uint
    {
        QueryConfig = 0x0001,
        QueryStatus = 0x0004,
        Start = 0x0010,
        /// <summary>
        /// Full service rights, which include query and start.
        /// </summary>
        AllAccess = 0xF01FF,
    }
    #endregion
}

/// <summary>
/// Service Type enum for CreateService
/// </summary>
public enum ServiceType : uint
{
    /// <summary>
    /// The all-ones value tells ChangeServiceConfig to keep the current setting.
    /// </summary>
    NoChange = 0xffffffff,
    KernelDriver = 0x00000001,
}

/// <summary>
/// Service Start Type enum
/// </summary>
public enum ServiceStartType : uint
{
    NoChange = 0xffffffff,
    /// <summary>
    /// The driver loads only when started explicitly, never at boot.
    /// </summary>
    Demand = 0x00000003,
}

/// <summary>
/// Service Error Control enum
/// </summary>
public enum ServiceError : uint
{
    NoChange = 0xffffffff,
    Normal = 0x00000001,
}
