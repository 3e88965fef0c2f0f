using Microsoft.Win32.SafeHandles;

namespace TordaRen.Rpc.Contract.PInvoke;

internal sealed class SafeFindHandle : SafeHandleMinusOneIsInvalid
{
    public SafeFindHandle() : base(true) { }

    /// <summary>
    /// Returns true when already closed so a second release does not call FindClose again.
    /// </summary>
    protected override bool ReleaseHandle() => (IsClosed || SafeNativeMethods.FindClose(handle));

    public void Release() => ReleaseHandle();
}
