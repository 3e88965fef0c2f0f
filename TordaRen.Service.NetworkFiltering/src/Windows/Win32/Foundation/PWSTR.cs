using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.275+02bc0c298e.RR")]
[DebuggerDisplay("{DebuggerDisplay,nq}")]
internal readonly unsafe struct PWSTR : IEquatable<PWSTR>
{
    internal readonly char* Value;

    internal PWSTR(char* value)
    {
        Value = value;
    }

    internal PWSTR(nint value)
        : this((char*)value)
    {
    }

    public static implicit operator char*(PWSTR value) => value.Value;

    public static implicit operator PWSTR(char* value) => new PWSTR(value);

    public static bool operator ==(PWSTR left, PWSTR right) => left.Value == right.Value;

    public static bool operator !=(PWSTR left, PWSTR right) => !(left == right);

    public bool Equals(PWSTR other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is PWSTR other && Equals(other);

    public override int GetHashCode() => unchecked((int)Value);

    public override string? ToString() => new PCWSTR(Value).ToString();

    public static implicit operator PCWSTR(PWSTR value) => new PCWSTR(value.Value);

    internal int Length => new PCWSTR(Value).Length;

    internal global::System.Span<char> AsSpan()
    {
        if (Value != null)
            return new global::System.Span<char>(Value, Length);
        return default;
    }

    private string? DebuggerDisplay => ToString();
}
