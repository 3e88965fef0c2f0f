using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Windows.Win32.Foundation;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.275+02bc0c298e.RR")]
[DebuggerDisplay("{DebuggerDisplay}")]
internal readonly unsafe struct PCWSTR : IEquatable<PCWSTR>
{
    internal readonly char* Value;

    internal PCWSTR(char* value)
    {
        Value = value;
    }

    public static explicit operator char*(PCWSTR value)
    {
        return value.Value;
    }

    public static implicit operator PCWSTR(char* value)
    {
        return new PCWSTR(value);
    }

    public bool Equals(PCWSTR other)
    {
        return Value == other.Value;
    }

    public override bool Equals([NotNullWhen(true)] object? obj)
    {
        return obj is PCWSTR other && Equals(other);
    }

    public override int GetHashCode()
    {
        return unchecked((int)Value);
    }

    internal int Length
    {
        get
        {
            global::System.Char* pString = Value;
            if (pString != null)
            {
                while (*pString != '\0')
                    pString++;
                return checked((int)(pString - Value));
            }

            return 0;
        }
    }

    public override string? ToString()
    {
        if (Value != null)
            return new string(Value);
        return null;
    }

    internal global::System.ReadOnlySpan<char> AsSpan()
    {
        if (Value != null)
            return new global::System.ReadOnlySpan<char>(Value, Length);
        return default;
    }

    private string? DebuggerDisplay => ToString();
}
