using global::System;
using global::System.Diagnostics.CodeAnalysis;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;

#pragma warning disable CS8981, SA1300, SA1312

namespace Windows.Win32
{
    internal unsafe struct __byte_6
    {
        private const int SpanLength = 6;

        internal __byte_6.FixedBuffer Value;

        internal readonly int Length => SpanLength;

        [UnscopedRef]
        internal Span<byte> AsSpan() => MemoryMarshal.CreateSpan(ref this.Value.FixedElementField, SpanLength);

        [UnscopedRef]
        internal readonly ReadOnlySpan<byte> AsReadOnlySpan() => MemoryMarshal.CreateReadOnlySpan(in Unsafe.AsRef(in this.Value.FixedElementField), SpanLength);

        internal readonly bool Equals(ReadOnlySpan<byte> value) => this.AsReadOnlySpan().SequenceEqual(value);

        public static implicit operator __byte_6(ReadOnlySpan<byte> value)
        {
#if NETCOREAPP3_1_OR_GREATER
            Unsafe.SkipInit(out __byte_6 v);
#else
            __byte_6 v;
#endif
            value.CopyTo(v.AsSpan());
            var remainder = value.Length;
            var trailingSlice = v.AsSpan();
            trailingSlice = trailingSlice.Slice(remainder, SpanLength - remainder);
            trailingSlice.Clear();
            return v;
        }

        [global::System.Runtime.CompilerServices.UnsafeValueType]
        [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential, Size = 6)]
        public struct FixedBuffer
        {
            public byte FixedElementField;
        }
    }

    internal unsafe struct __byte_16
    {
        private const int SpanLength = 16;

        internal __byte_16.FixedBuffer Value;

        internal readonly int Length => SpanLength;

        [global::System.Diagnostics.CodeAnalysis.UnscopedRef]
        internal global::System.Span<byte> AsSpan() => global::System.Runtime.InteropServices.MemoryMarshal.CreateSpan(ref this.Value.FixedElementField, SpanLength);

        [global::System.Diagnostics.CodeAnalysis.UnscopedRef]
        internal readonly global::System.ReadOnlySpan<byte> AsReadOnlySpan() => global::System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpan(in global::System.Runtime.CompilerServices.Unsafe.AsRef(in this.Value.FixedElementField), SpanLength);

        internal readonly bool Equals(global::System.ReadOnlySpan<byte> value) => this.AsReadOnlySpan().SequenceEqual(value);

        public static implicit operator __byte_16(global::System.ReadOnlySpan<byte> value)
        {
#if NETCOREAPP3_1_OR_GREATER
            global::System.Runtime.CompilerServices.Unsafe.SkipInit(out __byte_16 v);
#else
            __byte_16 v;
#endif
            value.CopyTo(v.AsSpan());
            var remainder = value.Length;
            var trailingSlice = v.AsSpan();
            trailingSlice = trailingSlice.Slice(remainder, SpanLength - remainder);
            trailingSlice.Clear();
            return v;
        }

        [global::System.Runtime.CompilerServices.UnsafeValueType]
        [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential, Size = 16)]
        public struct FixedBuffer
        {
            public byte FixedElementField;
        }
    }
}
