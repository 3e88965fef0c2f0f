using Microsoft.Win32.SafeHandles;

namespace TordaRen.Rpc.Contract.PInvoke;

internal sealed class SaferHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public SaferHandle() : base(true) { }

    /// <summary>
    /// Returns true when already closed so CloseHandle runs at most once per handle.
    /// </summary>
    protected override bool ReleaseHandle() => (IsClosed || Win32.CloseHandle(handle));
}
