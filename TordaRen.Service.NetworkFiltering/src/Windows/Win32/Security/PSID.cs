using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Security;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.275+02bc0c298e.RR")]
[DebuggerDisplay("{Value}")]
internal readonly unsafe struct PSID : IEquatable<PSID>
{
    internal readonly void* Value;

    internal PSID(void* value)
    {
        Value = value;
    }

    internal PSID(nint value)
        : this((void*)value)
    {
    }

    internal static PSID Null => new PSID();

    internal bool IsNull => Value == null;

    public static implicit operator void*(PSID value) => value.Value;

    public static explicit operator PSID(void* value) => new PSID(value);

    public static bool operator ==(PSID left, PSID right) => left.Value == right.Value;

    public static bool operator !=(PSID left, PSID right) => !(left == right);

    public bool Equals(PSID other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is PSID other && Equals(other);

    public override int GetHashCode() => unchecked((int)Value);

    public override string ToString() => $"0x{(nuint)Value:x}";

    public static implicit operator nint(PSID value) => (nint)value.Value;

    public static explicit operator PSID(nint value) => new PSID(value.ToPointer());

    public static explicit operator PSID(nuint value) => new PSID(value.ToPointer());
}
