using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.275+02bc0c298e.RR")]
[DebuggerDisplay("{Value}")]
internal readonly unsafe struct FWPM_ENGINE_HANDLE : IEquatable<FWPM_ENGINE_HANDLE>
{
    internal readonly void* Value;

    internal FWPM_ENGINE_HANDLE(void* value)
    {
        Value = value;
    }

    internal FWPM_ENGINE_HANDLE(nint value)
        : this((void*)value)
    {
    }

    internal static FWPM_ENGINE_HANDLE Null => new FWPM_ENGINE_HANDLE();

    internal bool IsNull => Value == default;

    public static implicit operator void*(FWPM_ENGINE_HANDLE value) => value.Value;

    public static explicit operator FWPM_ENGINE_HANDLE(void* value) => new FWPM_ENGINE_HANDLE(value);

    public static bool operator ==(FWPM_ENGINE_HANDLE left, FWPM_ENGINE_HANDLE right) => left.Value == right.Value;

    public static bool operator !=(FWPM_ENGINE_HANDLE left, FWPM_ENGINE_HANDLE right) => !(left == right);

    public bool Equals(FWPM_ENGINE_HANDLE other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is FWPM_ENGINE_HANDLE other && Equals(other);

    public override int GetHashCode() => unchecked((int)Value);

    public override string ToString() => $"0x{(nuint)Value:x}";

    public static implicit operator nint(FWPM_ENGINE_HANDLE value) => (nint)value.Value;

    public static explicit operator FWPM_ENGINE_HANDLE(nint value) => new FWPM_ENGINE_HANDLE(value.ToPointer());

    public static explicit operator FWPM_ENGINE_HANDLE(nuint value) => new FWPM_ENGINE_HANDLE(value.ToPointer());
}
