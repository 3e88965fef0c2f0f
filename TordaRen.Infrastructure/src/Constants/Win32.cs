/*
 * Holds command-line switch strings and a set of interop value types whose fields sit at fixed
 * offsets. NET_LUID_LH and SCOPE_ID place a raw integer and a struct over the same bytes, and the
 * struct's properties read and write bit ranges of that integer, so either view can be used. The
 * fixed-size buffer structs expose their storage as spans and convert from a shorter span by
 * copying it in and zero-filling the rest. BOOLEAN and CHAR wrap a single byte or signed byte, so
 * they keep a one-byte size inside layouts while still converting to and from .NET types.
 */
namespace TordaRen.Infrastructure.Constants
{
    /// <summary>
    /// Each of the three named switches begins with JumpListStart, so a test for that prefix alone
    /// also matches all of them.
    /// </summary>
    public static class StartupArguments
    {
        public const string JumpListStart = "--";
        public const string SmartConnect = "--SmartConnect";
        public const string ShowSubscription = "--ShowSubscription";
        public const string ShowSettings = "--ShowSettings";
    }
}
namespace Windows.Win32.NetworkManagement.Ndis
{
    /// <summary>Represents a 64-bit locally unique identifier (LUID) assigned to a network interface object (interface).</summary>
    /// <remarks>See <see href="https://learn.microsoft.com/windows-hardware/drivers/ddi/ndis/control">Network Driver Interface Specification (NDIS)</see>.</remarks>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.275+02bc0c298e.RR")]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
    internal unsafe struct NET_LUID_LH
    {
        /// <summary>64-bit representation of the LUID.</summary>
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        internal ulong Value;

        /// <summary>Data structure that represents the LUID.</summary>
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        internal _Info_e__Struct Info;

        /// <summary>Data structure that represents the LUID.</summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.275+02bc0c298e.RR")]
        internal struct _Info_e__Struct
        {
            /// <summary>
            /// One 64-bit word holds three fields: bits 0–23 are Reserved, bits 24–47 are
            /// NetLuidIndex and bits 48–63 are IfType. Info sits at offset 0 like Value, so this
            /// word and Value are the same eight bytes.
            /// </summary>
            internal ulong _bitfield;

            /// <summary>
            /// <para>Type: <b>ULONG64</b> Bits 0..23 are reserved and must be 0. Bits 24..47 represent the index of the interface. Bits 48..63 represent the interface type.</para>
            /// <para>See <see href="https://learn.microsoft.com/windows-hardware/drivers/ddi/ndis/ns-ndis-_net_luid_lh#">Read more on learn.microsoft.com</see>.</para>
            /// </summary>
            internal uint Reserved
            {
                // Keeps only the low 24 bits; for example, a word of 0x0000000500000003 reads as
                // 3.
                [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                readonly get => (uint)(this._bitfield & 0xffffff);

                // Clears bits 0–23 and ORs in the value cut to 24 bits, leaving the index and type
                // bits as they were; a value of 0x1000001 is stored as 1.
                [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                set => this._bitfield = ((this._bitfield & 0xffffffffff000000) | ((uint)(value & 0xffffff)));
            }

            internal uint NetLuidIndex
            {
                // Shifts the word down by 24 and masks 24 bits; for the word 0x0006000005000000
                // this returns 5.
                [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                readonly get => (uint)((this._bitfield >> 24) & 0xffffff);

                // The mask 0xffff000000ffffff clears only bits 24–47. Setting 5 on a zero word
                // gives 0x5000000, and an index above 0xffffff loses its high bits.
                [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                set => this._bitfield = ((this._bitfield & 0xffff000000ffffff) | ((ulong)(value & 0xffffff) << 24));
            }

            internal ushort IfType
            {
                // Returns the top 16 bits; for 0x0006000005000000 this is 6.
                [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                readonly get => (ushort)((this._bitfield >> 48) & 0xffff);

                // Keeps the low 48 bits and places the value in bits 48–63; setting 6 on 0x5000000
                // yields 0x0006000005000000.
                [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                set => this._bitfield = ((this._bitfield & 0xffffffffffff) | ((ulong)(value & 0xffff) << 48));
            }
        }
    }
}
namespace Windows.Win32.Networking.WinSock
{
    /// <summary>
    /// Wraps a union in which one 32-bit word can be read either whole through Value or split into
    /// Zone and Level.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.275+02bc0c298e.RR")]
    internal unsafe struct SCOPE_ID
    {
        /// <summary>Placeholder for anonymous union _Anonymous_e__Union</summary>
        internal _Anonymous_e__Union Anonymous;

        /// <summary>
        /// Both members start at offset 0, so Value and the bitfield inside Anonymous are the same
        /// four bytes; writing one changes the other.
        /// </summary>
        [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.275+02bc0c298e.RR")]
        internal struct _Anonymous_e__Union
        {
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal _Anonymous_e__Struct Anonymous;

            /// <summary>Retrieves or sets a 32-bit value that contains the link-local addresses supported by scope IDs.</summary>
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal uint Value;

            [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.275+02bc0c298e.RR")]
            internal struct _Anonymous_e__Struct
            {
                /// <summary>
                /// Bits 0–27 hold Zone and bits 28–31 hold Level.
                /// </summary>
                internal uint _bitfield;

                /// <summary>Determines the scope zone ID.</summary>
                internal uint Zone
                {
                    // With Zone set to 7 and Level set to 2 the word is 0x20000007, and this
                    // getter returns 7.
                    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                    readonly get => this._bitfield & 0xfffffff;

                    // Keeps the Level nibble and writes only the low 28 bits of the value, so
                    // wider values lose their top bits.
                    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                    set => this._bitfield = (this._bitfield & 0xf0000000) | (value & 0xfffffff);
                }

                /// <summary>Determines the scope level of the address.</summary>
                internal byte Level
                {
                    // Reads the top nibble; for 0x20000007 this returns 2.
                    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                    readonly get => (byte)((this._bitfield >> 28) & 0xf);

                    // Keeps Zone and stores only the low four bits of the value, so a Level of 18
                    // is stored as 2.
                    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                    set => this._bitfield = (this._bitfield & 0xfffffff) | ((value & 0xfu) << 28);
                }
            }
        }
    }
}
namespace Windows.Win32
{
    /// <summary>
    /// Sixteen bytes held inside the struct itself, with span views over them and a conversion from
    /// a span.
    /// </summary>
    internal struct __byte_16
    {
        /// <summary>
        /// InlineArray repeats FixedElementField 16 times, so the buffer is 16 contiguous bytes
        /// that start at that field.
        /// </summary>
        [global::System.Runtime.CompilerServices.InlineArray(16)]
        public struct ValueBuffer
        {
            public byte FixedElementField;
        }

        private const int SpanLength = 16;

        internal ValueBuffer Value;

        internal readonly int Length => SpanLength;

        /// <summary>
        /// Covers all 16 bytes from the first element, and writes through the span change this
        /// struct. UnscopedRef lets the span point into this struct's own storage, so the span must
        /// not outlive the struct.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.UnscopedRef]
        internal global::System.Span<byte> AsSpan() => global::System.Runtime.InteropServices.MemoryMarshal.CreateSpan(ref this.Value.FixedElementField, SpanLength);

        /// <summary>
        /// Covers the same 16 bytes as AsSpan, but can be called from readonly members and gives
        /// read-only access.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.UnscopedRef]
        internal readonly global::System.ReadOnlySpan<byte> AsReadOnlySpan() => global::System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpan(ref global::System.Runtime.CompilerServices.Unsafe.AsRef(in this.Value.FixedElementField), SpanLength);

        /// <summary>
        /// SequenceEqual also compares lengths, so a span of any length other than 16 never
        /// matches.
        /// </summary>
        internal readonly bool Equals(global::System.ReadOnlySpan<byte> value) => this.AsReadOnlySpan().SequenceEqual(value);

        /// <summary>
        /// SkipInit leaves the result unset, so every byte has to be written. The input is copied
        /// to the front and the remainder is cleared: a 10-byte input fills bytes 0–9 and zeroes
        /// bytes 10–15. An input longer than 16 makes CopyTo throw.
        /// </summary>
        public static implicit operator __byte_16(global::System.ReadOnlySpan<byte> value)
        {
            __byte_16 result;
            global::System.Runtime.CompilerServices.Unsafe.SkipInit(out result);

            value.CopyTo(result.AsSpan());
            var tailLength = value.Length;
            result.AsSpan().Slice(tailLength, SpanLength - tailLength).Clear();

            return result;
        }
    }

    /// <summary>
    /// Eight ushort values held inline, following the same pattern as __byte_16 but with the length
    /// written as the literal 8.
    /// </summary>
    internal struct __ushort_8
    {
        [global::System.Runtime.CompilerServices.InlineArray(8)]
        public struct ValueBuffer
        {
            public ushort FixedElementField;
        }

        private const int SpanLength = 8;

        internal ValueBuffer Value;

        internal readonly int Length => 8;

        [global::System.Diagnostics.CodeAnalysis.UnscopedRef]
        internal global::System.Span<ushort> AsSpan() => global::System.Runtime.InteropServices.MemoryMarshal.CreateSpan(ref this.Value.FixedElementField, 8);

        [global::System.Diagnostics.CodeAnalysis.UnscopedRef]
        internal readonly global::System.ReadOnlySpan<ushort> AsReadOnlySpan() => global::System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpan(ref global::System.Runtime.CompilerServices.Unsafe.AsRef(in this.Value.FixedElementField), 8);

        internal readonly bool Equals(global::System.ReadOnlySpan<ushort> value) => this.AsReadOnlySpan().SequenceEqual(value);
        
        /// <summary>
        /// A 3-element input fills elements 0–2 and zeroes elements 3–7; an input of more than
        /// eight elements makes CopyTo throw.
        /// </summary>
        public static implicit operator __ushort_8(global::System.ReadOnlySpan<ushort> value)
        {
            __ushort_8 result;
            global::System.Runtime.CompilerServices.Unsafe.SkipInit(out result);

            value.CopyTo(result.AsSpan());
            var tailLength = value.Length;
            result.AsSpan().Slice(tailLength, 8 - tailLength).Clear();

            return result;
        }
    }

    /// <summary>Simple wrapper for inline arrays (fixed buffers) that you only know the size of at runtime.</summary>
    /// <typeparam name="T">The unmanaged type of the inline array.</typeparam>
    internal struct VariableLengthInlineArray<T>
        where T : unmanaged
    {
        /// <summary>
        /// Only the first element is declared, and any further elements are reached by offsetting
        /// from it.
        /// </summary>
        internal T e0;

        /// <summary>
        /// Builds a span of length elements starting at e0 without checking that that many exist,
        /// so the caller must supply the real count.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.UnscopedRef]
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal global::System.Span<T> AsSpan(int length) => global::System.Runtime.InteropServices.MemoryMarshal.CreateSpan(ref this.e0, length);

        /// <summary>
        /// Unsafe.Add does no bounds check, so the index must fall within the elements actually
        /// present; index 0 is e0 itself.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.UnscopedRef]
        internal ref T this[int index]
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get => ref global::System.Runtime.CompilerServices.Unsafe.Add(ref this.e0, index);
        }
    }

    /// <content>
    /// Contains extension methods for InlineArray indexer.
    /// </content>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.275+02bc0c298e.RR")]
    internal static class InlineArrayIndexerExtensions
    {
        /// <summary>
        /// Cuts the span at its first NUL character: "ab\0cd" gives "ab", and a span with no NUL is
        /// returned whole.
        /// </summary>
        internal static global::System.ReadOnlySpan<char> SliceAtNull(this global::System.ReadOnlySpan<char> value)
        {
            var index = value.IndexOf((char)0);
            return index >= 0 ? value.Slice(0, index) : value;
        }
    }
}
namespace Windows.Win32.Foundation
{
    /// <summary>
    /// A one-byte boolean. Converting to bool treats any nonzero byte as true, but ==, Equals and
    /// GetHashCode compare the raw bytes, so bytes 1 and 2 both convert to true yet are not equal.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.275+02bc0c298e.RR")]
    internal readonly struct BOOLEAN : global::System.IEquatable<BOOLEAN>
    {
        internal readonly byte Value;

        internal BOOLEAN(byte value)
        {
            this.Value = value;
        }

        public static implicit operator byte(BOOLEAN value) => value.Value;

        public static explicit operator BOOLEAN(byte value) => new(value);

        public static bool operator ==(BOOLEAN left, BOOLEAN right) => left.Value == right.Value;

        public static bool operator !=(BOOLEAN left, BOOLEAN right) => !(left == right);

        public bool Equals(BOOLEAN other) => this.Value == other.Value;

        public override bool Equals(object? obj) => obj is BOOLEAN other && this.Equals(other);

        public override int GetHashCode() => this.Value.GetHashCode();

        /// <summary>
        /// Prints the byte in hex, for example 0x1 for a value built from true.
        /// </summary>
        public override string ToString() => $"0x{this.Value:x}";

        /// <summary>
        /// Stores true as 1 and false as 0, so values built from bool always compare equal to one
        /// another.
        /// </summary>
        internal BOOLEAN(bool value)
        {
            this.Value = (byte)(value ? 1 : 0);
        }

        public static implicit operator bool(BOOLEAN value) => value.Value != 0;

        public static implicit operator BOOLEAN(bool value) => new(value);
    }

    /// <summary>
    /// Wraps one signed byte; equality and hashing use the raw value.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.275+02bc0c298e.RR")]
    internal readonly struct CHAR : global::System.IEquatable<CHAR>
    {
        internal readonly sbyte Value;

        internal CHAR(sbyte value)
        {
            this.Value = value;
        }

        public static implicit operator sbyte(CHAR value) => value.Value;

        public static explicit operator CHAR(sbyte value) => new(value);

        public static bool operator ==(CHAR left, CHAR right) => left.Value == right.Value;

        public static bool operator !=(CHAR left, CHAR right) => !(left == right);

        public bool Equals(CHAR other) => this.Value == other.Value;

        public override bool Equals(object? obj) => obj is CHAR other && this.Equals(other);

        public override int GetHashCode() => this.Value.GetHashCode();

        public override string ToString() => $"0x{this.Value:x}";
    }

    /// <summary>
    /// Eight CHAR fields declared in order; AsSpan and AsReadOnlySpan rely on them sitting next to
    /// each other from _0 onward.
    /// </summary>
    internal struct __CHAR_8
    {
        private const int SpanLength = 8;

        internal CHAR _0;
        internal CHAR _1;
        internal CHAR _2;
        internal CHAR _3;
        internal CHAR _4;
        internal CHAR _5;
        internal CHAR _6;
        internal CHAR _7;

        internal readonly int Length => 8;

        [global::System.Diagnostics.CodeAnalysis.UnscopedRef]
        internal global::System.Span<CHAR> AsSpan() => global::System.Runtime.InteropServices.MemoryMarshal.CreateSpan(ref this._0, 8);

        [global::System.Diagnostics.CodeAnalysis.UnscopedRef]
        internal readonly global::System.ReadOnlySpan<CHAR> AsReadOnlySpan() => global::System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpan(ref global::System.Runtime.CompilerServices.Unsafe.AsRef(in this._0), 8);

        /// <summary>
        /// Uses the same copy-then-zero-fill step as the other buffers; a 5-element input leaves _5
        /// to _7 zeroed.
        /// </summary>
        public static implicit operator __CHAR_8(global::System.ReadOnlySpan<CHAR> value)
        {
            __CHAR_8 result;
            global::System.Runtime.CompilerServices.Unsafe.SkipInit(out result);

            value.CopyTo(result.AsSpan());
            var tailLength = value.Length;
            result.AsSpan().Slice(tailLength, 8 - tailLength).Clear();

            return result;
        }
    }
}
