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
            var descriptor = (value as PrivateNetworkV4Descriptor)!.Value;
            var addressAndMask = new FWP_V4_ADDR_AND_MASK()
            {
                addr = descriptor.Network,
                mask = descriptor.SubnetMask
            };
            
            // Stack memory ends with this constructor, so ValuePtr is valid only within the frame
            // that built the value.
            var data = stackalloc byte[sizeof(FWP_V4_ADDR_AND_MASK)];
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

            var data = stackalloc ulong[1];
            data[0] = dataValue;

            Size = sizeof(ulong);
            ValuePtr = (nint)(void*)data;

            return;
        }

        if(type == DataType.Uint32)
        {
            // Only a boxed uint is accepted; a boxed int falls back to 0.
            uint dataValue = (value as uint?) ?? 0;

            var data = stackalloc byte[sizeof(uint)];
            Unsafe.WriteUnaligned(data, dataValue);

            Size = sizeof(uint);
            ValuePtr = (nint)(void*)data;

            return;
        }

        if(type == DataType.Uint16)
        {
            ushort dataValue = (value as ushort?) ?? 0;

            var data = stackalloc byte[sizeof(ushort)];
            Unsafe.WriteUnaligned(data, dataValue);

            Size = sizeof(ushort);
            ValuePtr = (nint)(void*)data;

            return;
        }

        if(type == DataType.Uint8)
        {
            var data = stackalloc byte[sizeof(byte)];
            // A boxed non-byte value throws on this cast instead of falling back to 0.
            data[0] = (byte)(value ?? 0);

            Size = sizeof(byte);
            ValuePtr = (nint)(void*)data;

            return;
        }

        if(type == DataType.ByteBlob)
        {
            // The value must be a ReadOnlyMemory of bytes; an empty buffer is rejected because WFP
            // needs data to match.
            var buffer = (ReadOnlyMemory<byte>)value;
            if(buffer.Length == 0)
            {
                throw new ArgumentException("Must not be empty!");
            }

            var data = stackalloc FWP_BYTE_BLOB[sizeof(FWP_BYTE_BLOB)];

            ref var blobRef = ref data[0];
            
            blobRef.size = (uint)buffer.Length;

            // Pinning keeps the buffer in place while the blob points at it; the pin handle is not
            // kept.
            var bufferHandle = buffer.Pin();
            blobRef.data = (byte*)bufferHandle.Pointer;

            Size = (uint)sizeof(FWP_BYTE_BLOB);
            ValuePtr = (nint)(void*)data;

            return;
        }

        throw new NotSupportedException(type.ToString());
    }

    public DataType Type { get; }

    public object Value { get; }

    public nint ValuePtr { get; }

    public uint Size { get; }
}
