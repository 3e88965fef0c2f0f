using Microsoft.Win32.SafeHandles;

namespace TordaRen.Rpc.Contract.PInvoke;

internal sealed class SafeFindHandle : SafeHandleMinusOneIsInvalid
{
    public SafeFindHandle() : base(true) { }

    /// <summary>
    /// Closes the native find handle; the base class ensures this runs only once.
    /// </summary>
    protected override bool ReleaseHandle() => SafeNativeMethods.FindClose(handle);

    public void Release() => Close();
}
