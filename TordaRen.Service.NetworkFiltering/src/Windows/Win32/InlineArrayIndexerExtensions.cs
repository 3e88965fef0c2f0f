/*
 * Trims a character span at its first null character, for reading text out of fixed-size,
 * null-terminated buffers.
 */
using global::System;
using global::System.Diagnostics.CodeAnalysis;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;

#pragma warning disable CS8981, SA1300, SA1312

namespace Windows.Win32
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.275+02bc0c298e.RR")]
    internal static class InlineArrayIndexerExtensions
    {
        internal static global::System.ReadOnlySpan<char> SliceAtNull(this ReadOnlySpan<char> value)
        {
            var nullIdx = value.IndexOf((char)0);
            // With no null the whole span comes back unchanged; for "ab\0c" the result is "ab".
            return nullIdx >= 0 ? value.Slice(0, nullIdx) : value;
        }
    }
}
