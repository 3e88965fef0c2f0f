using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Windows.Win32;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;

namespace TordaRen.Service.NetworkFiltering.Models.Filters;

/// <summary>
/// Builds the native byte layout for one condition value and records its pointer and size.
/// </summary>
internal readonly unsafe struct ConditionValue
{
    public ConditionValue(DataType type, object value)
    {
        Value = value;

        Type = type;
        if(type == DataType.Ipv4AddressAndMask)
        {
            // The value must be a PrivateNetworkV4Descriptor here; any other object throws.
            var descriptor = (value as PrivateNetworkV4Descriptor)!;
            var addressAndMask = new FWP_V4_ADDR_AND_MASK()
            {
                addr = descriptor.IpAddress,
                mask = descriptor.Mask
            };
            
            // The memory is pinned and owned by this value, so ValuePtr stays valid as long as the
            // value is alive.
            var data = Allocate(sizeof(FWP_V4_ADDR_AND_MASK), out _storage);
            // Cannot convert types due to alignment constraints
            Unsafe.WriteUnaligned(data, addressAndMask);

            Size = (uint)sizeof(FWP_V4_ADDR_AND_MASK);
            ValuePtr = (nint)(void*)data;

            return;
        }

        if(type == DataType.Uint64)
        {
            // A value of any other boxed type becomes 0, for example an int 53 passed as Uint64.
            ulong dataValue = (value as ulong?) ?? 0;

            var data = (ulong*)Allocate(sizeof(ulong), out _storage);
            data[0] = dataValue;

            Size = sizeof(ulong);
            ValuePtr = (nint)(void*)data;

            return;
        }

        if(type == DataType.Uint32)
        {
            // Only a boxed uint is accepted; a boxed int falls back to 0.
            uint dataValue = (value as uint?) ?? 0;

            var data = Allocate(sizeof(uint), out _storage);
            Unsafe.WriteUnaligned(data, dataValue);

            Size = sizeof(uint);
            ValuePtr = (nint)(void*)data;

            return;
        }

        if(type == DataType.Uint16)
        {
            ushort dataValue = (value as ushort?) ?? 0;

            var data = Allocate(sizeof(ushort), out _storage);
            Unsafe.WriteUnaligned(data, dataValue);

            Size = sizeof(ushort);
            ValuePtr = (nint)(void*)data;

            return;
        }

        if(type == DataType.Uint8)
        {
            var data = Allocate(sizeof(byte), out _storage);
            // A boxed non-byte value throws on this cast instead of falling back to 0.
            data[0] = (byte)(value ?? 0);

            Size = sizeof(byte);
            ValuePtr = (nint)(void*)data;

            return;
        }

        if(type == DataType.ByteBlob)
        {
            // The value must be a byte array; an empty buffer is rejected because WFP needs data to
            // match.
            var buffer = new ReadOnlySpan<byte>((byte[])value);
            if(buffer.Length == 0)
            {
                throw new ArgumentException("Must not be empty!");
            }

            // One pinned block holds the blob header followed by the bytes it points at.
            var data = (FWP_BYTE_BLOB*)Allocate(sizeof(FWP_BYTE_BLOB) + buffer.Length, out _storage);

            ref var blobRef = ref data[0];
            
            blobRef.size = (uint)buffer.Length;
            blobRef.data = (byte*)data + sizeof(FWP_BYTE_BLOB);
            buffer.CopyTo(new Span<byte>(blobRef.data, buffer.Length));

            Size = (uint)sizeof(FWP_BYTE_BLOB);
            ValuePtr = (nint)(void*)data;

            return;
        }

        throw new NotSupportedException(type.ToString());
    }

    /// <summary>
    /// A zeroed block on the pinned object heap; the array is kept in <see cref="_storage"/> so the
    /// address outlives the constructor.
    /// </summary>
    private static byte* Allocate(int size, out byte[] storage)
    {
        storage = GC.AllocateArray<byte>(size, pinned: true);
        return (byte*)Unsafe.AsPointer(ref storage[0]);
    }

    private readonly byte[] _storage;

    public DataType Type { get; }

    public object Value { get; }

    public nint ValuePtr { get; }

    public uint Size { get; }
}
