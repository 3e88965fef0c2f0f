/*
 * Thin pass-through from IScmFunctions to the P/Invoke declarations, plus a start helper built on
 * ServiceController that turns failures into Win32 error codes. DriverInstaller drives all of it
 * and reads error codes through GetLastWin32Error right after each failing call.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using static TordaRen.Service.Core.Driver.Installation.Internal.NativeMethods;

namespace TordaRen.Service.Core.Driver.Installation.Internal;

internal sealed class ScmFunctions : IScmFunctions
{
    public IntPtr OpenSCManager(string machineName, string databaseName, ScmAccess access)
    {
        return NativeMethods.OpenSCManager(machineName, databaseName, access);
    }

    public IntPtr OpenService(IntPtr hScManager, string serviceName, ServiceAccess access)
    {
        return NativeMethods.OpenService(hScManager, serviceName, access);
    }

    public IntPtr CreateService(IntPtr hScManager, string serviceName, string displayName, ServiceAccess access, ServiceType type, ServiceStartType startType, ServiceError errorControl,
        string binaryPath, string loadOrderGroup, IntPtr tagId, string dependencies, string serviceAccount, string password)
    {
        return NativeMethods.CreateService(hScManager, serviceName, displayName, access, type, startType, errorControl, binaryPath, loadOrderGroup, tagId, dependencies, serviceAccount, password);
    }

    /// <summary>
    /// Only the binary path changes. Type, start type and error control are sent as NoChange and
    /// the other strings as null, which leaves them as they are.
    /// </summary>
    public bool ChangeServiceConfig(IntPtr hService, string binaryPath)
    {
        return NativeMethods.ChangeServiceConfig(hService, ServiceType.NoChange, ServiceStartType.NoChange, ServiceError.NoChange, binaryPath, null, IntPtr.Zero, null, null, null, null);
    }

    public bool CloseServiceHandle(IntPtr hObject)
    {
        return NativeMethods.CloseServiceHandle(hObject);
    }

    public int GetLastWin32Error()
    {
        // The value is meaningful only when read right after a SetLastError P/Invoke; another
        // interop call in between can replace it.
        return Marshal.GetLastWin32Error();
    }

    /// <summary>
    /// A service that is already running returns 0 without calling Start. A ServiceController
    /// failure whose inner exception is a Win32Exception returns that native code, such as 1060 for
    /// a service that is not installed; other exceptions propagate.
    /// </summary>
    public int StartService(string serviceName)
    {
        try
        {
            using var sc = new ServiceController(serviceName);
            if (sc.Status == ServiceControllerStatus.Running) return 0;
            sc.Start();
            return 0;
        }
        catch (System.InvalidOperationException ex) when (ex.InnerException is System.ComponentModel.Win32Exception w32)
        {
            return w32.NativeErrorCode;
        }
    }
}
