/*
 * Owns a WFP filter enumeration handle and destroys it through the engine session that created it,
 * keeping a reference to that session handle.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;

namespace TordaRen.Service.NetworkFiltering.Interop;

internal sealed class SafeFilterEnumHandle : SafeHandle
{
    readonly SafeHandle _engineHandle;

    public override bool IsInvalid => handle == 0;

    public SafeFilterEnumHandle(SafeHandle engineHandle, FWPM_FILTER_ENUM_HANDLE handleValue)
        : base(IntPtr.Zero, ownsHandle: true)
    {
        _engineHandle = engineHandle;

        SetHandle((nint)handleValue);
    }

    protected override bool ReleaseHandle()
    {
        var engineHandleAcquired = false;
        // AddRef keeps the engine handle from being released while the enum handle is destroyed;
        // the matching Release runs only if the AddRef succeeded.
        _engineHandle.DangerousAddRef(ref engineHandleAcquired);

        var winError = PInvoke.FwpmFilterDestroyEnumHandle0((FWPM_ENGINE_HANDLE)_engineHandle.DangerousGetHandle(), (FWPM_FILTER_ENUM_HANDLE)handle);

        if(engineHandleAcquired)
        {
            _engineHandle.DangerousRelease();
        }

        return winError == 0;
    }
}
