/*
 * Declares the advapi32 service-control entry points that ScmFunctions wraps. With LibraryImport,
 * the marshalling code is generated at build time. Each declaration names the wide-character entry
 * point with UTF-16 string marshalling, and SetLastError keeps the Win32 error for
 * Marshal.GetLastWin32Error. The handles are plain IntPtr values, so callers must close each one
 * with CloseServiceHandle.
 */
using System;
using System.Runtime.InteropServices;

namespace TordaRen.Service.Core.Driver.Installation.Internal;

internal static partial class NativeMethods
{
        [LibraryImport("advapi32.dll", EntryPoint = "OpenSCManagerW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
        internal static partial IntPtr OpenSCManager(
            string? machineName,
            string? databaseName,
            ScmAccess access);

        [LibraryImport("advapi32.dll", EntryPoint = "OpenServiceW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
        internal static partial IntPtr OpenService(
            IntPtr hScManager,
            string serviceName,
            ServiceAccess access);

        /// <summary>
        /// Returns IntPtr.Zero on failure. Null for the load order group, dependencies, account and
        /// password leaves those unset, and the caller must close the returned handle.
        /// </summary>
        [LibraryImport("advapi32.dll", EntryPoint = "CreateServiceW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
        internal static partial IntPtr CreateService(
            IntPtr hScManager,
            string serviceName,
            string displayName,
            ServiceAccess dwDesiredAccess,
            ServiceType dwServiceType,
            ServiceStartType dwStartType,
            ServiceError dwErrorControl,
            string binaryPath,
            string? loadOrderGroup,
            IntPtr tagId,
            string? dependencies,
            string? serviceAccount,
            string? password);

        /// <summary>
        /// The return value is marshalled as a 4-byte Win32 BOOL.
        /// </summary>
        [LibraryImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static partial bool CloseServiceHandle(IntPtr hObject);

        /// <summary>
        /// Each parameter given its NoChange value or null keeps the service's current setting, so
        /// one call can change just the binary path.
        /// </summary>
        [LibraryImport("advapi32.dll", EntryPoint = "ChangeServiceConfigW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static partial bool ChangeServiceConfig(
            IntPtr hService,
            ServiceType dwServiceType,
            ServiceStartType dwStartType,
            ServiceError dwErrorControl,
            string lpBinaryPathName,
            string? lpLoadOrderGroup,
            IntPtr lpdwTagId,
            string? lpDependencies,
            string? lpServiceStartName,
            string? lpPassword,
            string? lpDisplayName);
}
