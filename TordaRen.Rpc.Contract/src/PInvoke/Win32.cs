using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TordaRen.Rpc.Contract.PInvoke;

/// <summary>
/// kernel32 and advapi32 calls the pipes use: the process id on the other end, and the owning group of a pipe.
/// </summary>
internal static class Win32
{
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetNamedPipeClientProcessId(SafePipeHandle Pipe, out int ClientProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetNamedPipeServerProcessId(SafePipeHandle Pipe, out int ServerProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool CloseHandle(IntPtr hObject);

    /// <summary>
    /// The SID pointers point into the security descriptor, which is freed with LocalFree when its handle goes.
    /// </summary>
    [DllImport("advapi32.dll")]
    internal static extern uint GetSecurityInfo(
        SafeHandle handle,
        SE_OBJECT_TYPE ObjectType,
        SECURITY_INFORMATION SecurityInfo,
        out IntPtr ppsidOwner,
        out SidPointer ppsidGroup,
        out IntPtr ppDacl,
        out IntPtr ppSacl,
        out LocalAllocHandle ppSecurityDescriptor);

    [DllImport("kernel32.dll")]
    internal static extern IntPtr LocalFree(IntPtr hMem);
}

internal enum SE_OBJECT_TYPE
{
    SE_UNKNOWN_OBJECT_TYPE = 0,
    SE_FILE_OBJECT = 1,
}

[Flags]
internal enum SECURITY_INFORMATION : uint
{
    OWNER_SECURITY_INFORMATION = 0x1,
    GROUP_SECURITY_INFORMATION = 0x2,
    DACL_SECURITY_INFORMATION = 0x4,
    SACL_SECURITY_INFORMATION = 0x8,
}

/// <summary>A SID inside a security descriptor: it owns nothing of its own.</summary>
internal sealed class SidPointer : SafeHandleZeroOrMinusOneIsInvalid
{
    public SidPointer() : base(false) { }
    protected override bool ReleaseHandle() => true;
}

internal sealed class LocalAllocHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public LocalAllocHandle() : base(true) { }
    protected override bool ReleaseHandle() => Win32.LocalFree(handle) == IntPtr.Zero;
}
