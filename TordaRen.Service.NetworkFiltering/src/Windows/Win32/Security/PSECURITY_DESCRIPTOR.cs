using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Security;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.275+02bc0c298e.RR")]
[DebuggerDisplay("{Value}")]
internal readonly unsafe struct PSECURITY_DESCRIPTOR : IEquatable<PSECURITY_DESCRIPTOR>
{
    internal readonly void* Value;

    internal PSECURITY_DESCRIPTOR(void* value)
    {
        Value = value;
    }

    internal PSECURITY_DESCRIPTOR(nint value)
        : this((void*)value)
    {
    }

    internal static PSECURITY_DESCRIPTOR Null => new PSECURITY_DESCRIPTOR();

    internal bool IsNull => Value == null;

    public static implicit operator void*(PSECURITY_DESCRIPTOR value) => value.Value;

    public static explicit operator PSECURITY_DESCRIPTOR(void* value) => new PSECURITY_DESCRIPTOR(value);

    public static bool operator ==(PSECURITY_DESCRIPTOR left, PSECURITY_DESCRIPTOR right) => left.Value == right.Value;

    public static bool operator !=(PSECURITY_DESCRIPTOR left, PSECURITY_DESCRIPTOR right) => !(left == right);

    public bool Equals(PSECURITY_DESCRIPTOR other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is PSECURITY_DESCRIPTOR other && Equals(other);

    public override int GetHashCode() => unchecked((int)Value);

    public override string ToString() => $"0x{(nuint)Value:x}";

    public static implicit operator nint(PSECURITY_DESCRIPTOR value) => (nint)value.Value;

    public static explicit operator PSECURITY_DESCRIPTOR(nint value) => new PSECURITY_DESCRIPTOR(value.ToPointer());

    public static explicit operator PSECURITY_DESCRIPTOR(nuint value) => new PSECURITY_DESCRIPTOR(value.ToPointer());
}
