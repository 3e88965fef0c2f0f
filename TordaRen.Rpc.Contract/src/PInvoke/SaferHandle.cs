using Microsoft.Win32.SafeHandles;

namespace TordaRen.Rpc.Contract.PInvoke;

internal sealed class SaferHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public SaferHandle() : base(true) { }

    /// <summary>
    /// Closes the native handle; SafeHandle runs this at most once per handle.
    /// </summary>
    protected override bool ReleaseHandle() => Win32.CloseHandle(handle);
}
