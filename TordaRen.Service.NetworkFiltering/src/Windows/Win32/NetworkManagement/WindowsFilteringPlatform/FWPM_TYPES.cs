using System;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

#pragma warning disable CS8981, SA1300

// The WFP management structures this project passes to fwpuclnt.dll, laid out as fwpmtypes.h and
// fwptypes.h declare them, in the style the CsWin32 generator gives the rest of Windows.Win32.
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    internal enum FWP_DATA_TYPE
    {
        FWP_EMPTY = 0,
        FWP_UINT8 = 1,
        FWP_UINT16 = 2,
        FWP_UINT32 = 3,
        FWP_UINT64 = 4,
        FWP_BYTE_BLOB_TYPE = 12,
        FWP_V4_ADDR_MASK = 256,
    }

    internal enum FWP_MATCH_TYPE
    {
        FWP_MATCH_EQUAL = 0,
        FWP_MATCH_FLAGS_ALL_SET = 6,
    }

    internal enum FWPM_PROVIDER_CONTEXT_TYPE
    {
        FWPM_GENERAL_CONTEXT = 8,
    }

    internal unsafe struct FWP_BYTE_BLOB
    {
        internal uint size;
        internal byte* data;
    }

    internal struct FWP_V4_ADDR_AND_MASK
    {
        internal uint addr;
        internal uint mask;
    }

    internal struct FWPM_DISPLAY_DATA0
    {
        internal PWSTR name;
        internal PWSTR description;
    }

    internal unsafe struct FWPM_SESSION0
    {
        internal Guid sessionKey;
        internal FWPM_DISPLAY_DATA0 displayData;
        internal uint flags;
        internal uint txnWaitTimeoutInMSec;
        internal uint processId;
        internal void* sid;
        internal PWSTR username;
        internal BOOL kernelMode;
    }

    internal struct FWPM_PROVIDER0
    {
        internal Guid providerKey;
        internal FWPM_DISPLAY_DATA0 displayData;
        internal uint flags;
        internal FWP_BYTE_BLOB providerData;
        internal PWSTR serviceName;
    }

    internal unsafe struct FWPM_SUBLAYER0
    {
        internal Guid subLayerKey;
        internal FWPM_DISPLAY_DATA0 displayData;
        internal uint flags;
        internal Guid* providerKey;
        internal FWP_BYTE_BLOB providerData;
        internal ushort weight;
    }

    internal unsafe struct FWPM_CALLOUT0
    {
        internal Guid calloutKey;
        internal FWPM_DISPLAY_DATA0 displayData;
        internal uint flags;
        internal Guid* providerKey;
        internal FWP_BYTE_BLOB providerData;
        internal Guid applicableLayer;
        internal uint calloutId;
    }

    internal unsafe struct FWPM_PROVIDER_CONTEXT0
    {
        internal Guid providerContextKey;
        internal FWPM_DISPLAY_DATA0 displayData;
        internal uint flags;
        internal Guid* providerKey;
        internal FWP_BYTE_BLOB providerData;
        internal FWPM_PROVIDER_CONTEXT_TYPE type;
        internal _Anonymous_e__Union Anonymous;
        internal ulong providerContextId;

        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous_e__Union
        {
            [FieldOffset(0)]
            internal FWP_BYTE_BLOB* dataBuffer;
        }
    }

    /// <summary>A typed value; the union holds small integers inline and everything else by pointer.</summary>
    internal unsafe struct FWP_VALUE0
    {
        internal FWP_DATA_TYPE type;
        internal FWP_CONDITION_VALUE0._Anonymous_e__Union Anonymous;
    }

    internal unsafe struct FWP_CONDITION_VALUE0
    {
        internal FWP_DATA_TYPE type;
        internal _Anonymous_e__Union Anonymous;

        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous_e__Union
        {
            [FieldOffset(0)] internal byte uint8;
            [FieldOffset(0)] internal ushort uint16;
            [FieldOffset(0)] internal uint uint32;
            [FieldOffset(0)] internal ulong* uint64;
            [FieldOffset(0)] internal FWP_BYTE_BLOB* byteBlob;
            [FieldOffset(0)] internal FWP_V4_ADDR_AND_MASK* v4AddrMask;
        }
    }

    internal struct FWPM_FILTER_CONDITION0
    {
        internal Guid fieldKey;
        internal FWP_MATCH_TYPE matchType;
        internal FWP_CONDITION_VALUE0 conditionValue;
    }

    internal struct FWPM_ACTION0
    {
        internal uint type;
        internal _Anonymous_e__Union Anonymous;

        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous_e__Union
        {
            [FieldOffset(0)] internal Guid filterType;
            [FieldOffset(0)] internal Guid calloutKey;
        }
    }

    internal unsafe struct FWPM_FILTER0
    {
        internal Guid filterKey;
        internal FWPM_DISPLAY_DATA0 displayData;
        internal uint flags;
        internal Guid* providerKey;
        internal FWP_BYTE_BLOB providerData;
        internal Guid layerKey;
        internal Guid subLayerKey;
        internal FWP_VALUE0 weight;
        internal uint numFilterConditions;
        internal FWPM_FILTER_CONDITION0* filterCondition;
        internal FWPM_ACTION0 action;
        internal _Anonymous_e__Union Anonymous;
        internal Guid* reserved;
        internal ulong filterId;
        internal FWP_VALUE0 effectiveWeight;

        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous_e__Union
        {
            [FieldOffset(0)] internal ulong rawContext;
            [FieldOffset(0)] internal Guid providerContextKey;
        }
    }
}

namespace Windows.Win32.Foundation
{
    /// <summary>The FWP error codes the engine treats as expected outcomes.</summary>
    internal enum HRESULT : uint
    {
        FWP_E_FILTER_NOT_FOUND = 0x80320003,
        FWP_E_PROVIDER_CONTEXT_NOT_FOUND = 0x80320006,
        FWP_E_ALREADY_EXISTS = 0x80320009,
    }

    internal enum WIN32_ERROR : uint
    {
        NO_ERROR = 0,
    }

    internal readonly struct BOOL
    {
        internal readonly int Value;
    }
}

namespace Windows.Win32.System.Rpc
{
    /// <summary>Credentials for FwpmEngineOpen0; always passed as null, so the caller's own are used.</summary>
    internal struct SEC_WINNT_AUTH_IDENTITY_W
    {
    }
}

namespace Windows.Win32.Networking.WinSock
{
    internal enum IPPROTO
    {
        IPPROTO_TCP = 6,
        IPPROTO_UDP = 17,
    }
}

namespace Windows.Win32.NetworkManagement.Ndis
{
    internal struct NET_LUID_LH
    {
        internal ulong Value;
    }
}

namespace Windows.Win32.Security
{
    internal struct SID_IDENTIFIER_AUTHORITY
    {
        internal __byte_6 Value;
    }
}
