/*
 * Installs and starts a kernel driver as a Windows service through the service control manager.
 * Every SCM call goes through an IScmFunctions, which the internal constructor lets a caller
 * supply. Each method opens the SCM, does its work, and closes the handles it opened in finally
 * blocks. Failures surface as Win32Exception built from the last Win32 error, except in
 * StartDriver, which maps a few codes to success and a rejected signature to
 * DriverSignatureException.
 */
using System;
using System.ComponentModel;
using TordaRen.Service.Core.Driver.Installation.Internal;
using static TordaRen.Service.Core.Driver.Installation.Internal.NativeMethods;

namespace TordaRen.Service.Core.Driver.Installation;

public sealed class DriverInstaller : IDriverInstaller
{
    private readonly IScmFunctions _scm;

    public DriverInstaller() : this(new ScmFunctions())
    {
    }

    internal DriverInstaller(IScmFunctions scm)
    {
        _scm = scm;
    }

    /// <summary>
    /// Opens the service with only query-status rights. Success means the service exists and error
    /// 1060 means it does not. Any other failure code is reported as installed, so the caller goes
    /// on to start the driver instead of installing it.
    /// </summary>
    public bool IsInstalled(string serviceName)
    {
        var hScm = _scm.OpenSCManager(null, null, ScmAccess.Connect);
        if (hScm == IntPtr.Zero)
            throw new Win32Exception(_scm.GetLastWin32Error());

        try
        {
            var hService = _scm.OpenService(hScm, serviceName, ServiceAccess.QueryStatus);
            if (hService != IntPtr.Zero)
            {
                _scm.CloseServiceHandle(hService);
                return true;
            }

            // Read right after OpenService, before the finally block's CloseServiceHandle runs.
            var error = _scm.GetLastWin32Error();
            //   ERROR_SERVICE_DOES_NOT_EXIST = 1060
            return error != 1060;
        }
        finally
        {
            _scm.CloseServiceHandle(hScm);
        }
    }

    /// <summary>
    /// For an existing service, only the binary path is rewritten; display name, start type and
    /// error control stay as they were. Otherwise a new kernel-driver service is created with the
    /// config's values, and its handle is closed at once.
    /// </summary>
    public void Install(DriverServiceConfig config)
    {
        var hScm = _scm.OpenSCManager(
            null, null,
            ScmAccess.Connect | ScmAccess.CreateService);

        if (hScm == IntPtr.Zero)
            throw new Win32Exception(_scm.GetLastWin32Error());

        try
        {
            var hService = _scm.OpenService(
                hScm, config.Name, ServiceAccess.AllAccess);

            // This if has the whole try/finally as its body, so the early return still closes the
            // service handle before the outer finally closes the SCM.
            if (hService != IntPtr.Zero)
                try
                {
                    if (!_scm.ChangeServiceConfig(hService, config.SysPath))
                        throw new Win32Exception(_scm.GetLastWin32Error());
                    return;
                }
                finally
                {
                    _scm.CloseServiceHandle(hService);
                }

            // Reached whenever OpenService returned no handle, whatever the cause.
            var create = _scm.CreateService(
                hScm,
                config.Name,
                config.DisplayName,
                ServiceAccess.AllAccess,
                ServiceType.KernelDriver,
                config.StartType,
                config.ErrorControl,
                binaryPath: config.SysPath,
                loadOrderGroup: null,
                tagId: IntPtr.Zero,
                dependencies: null,
                serviceAccount: null,
                password: null);

            if (create == IntPtr.Zero)
                throw new Win32Exception(_scm.GetLastWin32Error());

            _scm.CloseServiceHandle(create);
        }
        finally
        {
            _scm.CloseServiceHandle(hScm);
        }
    }

    public void StartDriver(string serviceName)
    {
        // StartService returns a Win32 code instead of throwing, with 0 meaning started or already
        // running.
        var code = _scm.StartService(serviceName);
        switch (code)
        {
            case 0:
            case 1056 /*ERROR_SERVICE_ALREADY_RUNNING*/:
            // A missing service is not treated as an error here, so calling this before installing
            // returns quietly.
            case 1060 /*ERROR_SERVICE_DOES_NOT_EXIST*/:
                return;
            // The signature case gets its own exception type, so the monitor can stop retrying
            // instead of looping.
            case 577 /*ERROR_INVALID_IMAGE_HASH*/:
                throw new DriverSignatureException("Driver signature verification failed (Win32 error 577). Enable test signing and reboot: bcdedit /set testsigning on");
            default:
                throw new Win32Exception(code);
        }
    }
}
