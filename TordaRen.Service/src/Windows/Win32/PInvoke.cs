using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.Ndis;
using Windows.Win32.Networking.WinSock;

namespace Windows.Win32;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.275+02bc0c298e.RR")]
internal static class PInvoke
{
    [DllImport("IPHLPAPI.dll", EntryPoint = "CreateUnicastIpAddressEntry", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows6.0.6000")]
    internal static extern unsafe WIN32_ERROR CreateUnicastIpAddressEntry(global::Windows.Win32.NetworkManagement.IpHelper.MIB_UNICASTIPADDRESS_ROW* Row);

    [DllImport("IPHLPAPI.dll", EntryPoint = "DeleteUnicastIpAddressEntry", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows6.0.6000")]
    internal static extern unsafe WIN32_ERROR DeleteUnicastIpAddressEntry(global::Windows.Win32.NetworkManagement.IpHelper.MIB_UNICASTIPADDRESS_ROW* Row);

    [DllImport("IPHLPAPI.dll", EntryPoint = "GetIpInterfaceEntry", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows6.0.6000")]
    internal static extern unsafe WIN32_ERROR GetIpInterfaceEntry(global::Windows.Win32.NetworkManagement.IpHelper.MIB_IPINTERFACE_ROW* Row);

    [DllImport("IPHLPAPI.dll", EntryPoint = "SetIpInterfaceEntry", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows6.0.6000")]
    internal static extern unsafe WIN32_ERROR SetIpInterfaceEntry(global::Windows.Win32.NetworkManagement.IpHelper.MIB_IPINTERFACE_ROW* Row);

    [DllImport("IPHLPAPI.dll", EntryPoint = "CreateIpForwardEntry2", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows6.0.6000")]
    internal static extern unsafe WIN32_ERROR CreateIpForwardEntry2(global::Windows.Win32.NetworkManagement.IpHelper.MIB_IPFORWARD_ROW2* Row);

    [DllImport("IPHLPAPI.dll", EntryPoint = "GetIpForwardTable2", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows6.0.6000")]
    internal static extern unsafe WIN32_ERROR GetIpForwardTable2(global::Windows.Win32.Networking.WinSock.ADDRESS_FAMILY Family, global::Windows.Win32.NetworkManagement.IpHelper.MIB_IPFORWARD_TABLE2** Table);

    [DllImport("IPHLPAPI.dll", EntryPoint = "FreeMibTable", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows6.0.6000")]
    internal static extern unsafe void FreeMibTable(void* Memory);

    [DllImport("IPHLPAPI.dll", EntryPoint = "DeleteIpForwardEntry2", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows6.0.6000")]
    internal static extern unsafe WIN32_ERROR DeleteIpForwardEntry2(global::Windows.Win32.NetworkManagement.IpHelper.MIB_IPFORWARD_ROW2* Row);

    [DllImport("IPHLPAPI.dll", EntryPoint = "ConvertInterfaceIndexToLuid", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows6.0.6000")]
    internal static extern unsafe WIN32_ERROR ConvertInterfaceIndexToLuid(uint InterfaceIndex, global::Windows.Win32.NetworkManagement.Ndis.NET_LUID_LH* InterfaceLuid);

    [DllImport("IPHLPAPI.dll", EntryPoint = "ConvertInterfaceLuidToIndex", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows6.0.6000")]
    internal static extern unsafe WIN32_ERROR ConvertInterfaceLuidToIndex(global::Windows.Win32.NetworkManagement.Ndis.NET_LUID_LH* InterfaceLuid, uint* InterfaceIndex);

    [DllImport("IPHLPAPI.dll", EntryPoint = "GetBestInterface", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.0")]
    internal static extern unsafe uint GetBestInterface(uint dwDestAddr, uint* pdwBestIfIndex);

    [DllImport("IPHLPAPI.dll", EntryPoint = "GetExtendedTcpTable", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows6.0.6000")]
    internal static extern unsafe uint GetExtendedTcpTable([Optional] void* pTcpTable, uint* pdwSize, global::Windows.Win32.Foundation.BOOL bOrder, uint ulAf, global::Windows.Win32.NetworkManagement.IpHelper.TCP_TABLE_CLASS TableClass, uint Reserved);

    [DllImport("IPHLPAPI.dll", EntryPoint = "SetTcpEntry", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows5.0")]
    internal static extern unsafe uint SetTcpEntry(global::Windows.Win32.NetworkManagement.IpHelper.MIB_TCPROW_LH* pTcpRow);

    [DllImport("IPHLPAPI.dll", EntryPoint = "SetInterfaceDnsSettings", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static extern unsafe WIN32_ERROR SetInterfaceDnsSettings(global::System.Guid Interface, global::Windows.Win32.NetworkManagement.IpHelper.DNS_INTERFACE_SETTINGS* Settings);

    /// <inheritdoc cref="CreateUnicastIpAddressEntry(global::Windows.Win32.NetworkManagement.IpHelper.MIB_UNICASTIPADDRESS_ROW*)"/>
    [SupportedOSPlatform("windows6.0.6000")]
    [OverloadResolutionPriority(1)]
    internal static unsafe WIN32_ERROR CreateUnicastIpAddressEntry(in global::Windows.Win32.NetworkManagement.IpHelper.MIB_UNICASTIPADDRESS_ROW Row)
    {
        fixed (global::Windows.Win32.NetworkManagement.IpHelper.MIB_UNICASTIPADDRESS_ROW* pRow = &Row)
        {
            WIN32_ERROR __result = CreateUnicastIpAddressEntry(pRow);
            return __result;
        }
    }

    /// <inheritdoc cref="DeleteUnicastIpAddressEntry(global::Windows.Win32.NetworkManagement.IpHelper.MIB_UNICASTIPADDRESS_ROW*)"/>
    [SupportedOSPlatform("windows6.0.6000")]
    [OverloadResolutionPriority(1)]
    internal static unsafe WIN32_ERROR DeleteUnicastIpAddressEntry(in global::Windows.Win32.NetworkManagement.IpHelper.MIB_UNICASTIPADDRESS_ROW Row)
    {
        fixed (global::Windows.Win32.NetworkManagement.IpHelper.MIB_UNICASTIPADDRESS_ROW* pRow = &Row)
        {
            WIN32_ERROR __result = DeleteUnicastIpAddressEntry(pRow);
            return __result;
        }
    }

    /// <inheritdoc cref="GetIpInterfaceEntry(global::Windows.Win32.NetworkManagement.IpHelper.MIB_IPINTERFACE_ROW*)"/>
    [SupportedOSPlatform("windows6.0.6000")]
    [OverloadResolutionPriority(1)]
    internal static unsafe WIN32_ERROR GetIpInterfaceEntry(ref global::Windows.Win32.NetworkManagement.IpHelper.MIB_IPINTERFACE_ROW Row)
    {
        fixed (global::Windows.Win32.NetworkManagement.IpHelper.MIB_IPINTERFACE_ROW* pRow = &Row)
        {
            WIN32_ERROR __result = GetIpInterfaceEntry(pRow);
            return __result;
        }
    }

    /// <inheritdoc cref="SetIpInterfaceEntry(global::Windows.Win32.NetworkManagement.IpHelper.MIB_IPINTERFACE_ROW*)"/>
    [SupportedOSPlatform("windows6.0.6000")]
    [OverloadResolutionPriority(1)]
    internal static unsafe WIN32_ERROR SetIpInterfaceEntry(ref global::Windows.Win32.NetworkManagement.IpHelper.MIB_IPINTERFACE_ROW Row)
    {
        fixed (global::Windows.Win32.NetworkManagement.IpHelper.MIB_IPINTERFACE_ROW* pRow = &Row)
        {
            WIN32_ERROR __result = SetIpInterfaceEntry(pRow);
            return __result;
        }
    }

    /// <inheritdoc cref="CreateIpForwardEntry2(global::Windows.Win32.NetworkManagement.IpHelper.MIB_IPFORWARD_ROW2*)"/>
    [SupportedOSPlatform("windows6.0.6000")]
    [OverloadResolutionPriority(1)]
    internal static unsafe WIN32_ERROR CreateIpForwardEntry2(in global::Windows.Win32.NetworkManagement.IpHelper.MIB_IPFORWARD_ROW2 Row)
    {
        fixed (global::Windows.Win32.NetworkManagement.IpHelper.MIB_IPFORWARD_ROW2* pRow = &Row)
        {
            WIN32_ERROR __result = CreateIpForwardEntry2(pRow);
            return __result;
        }
    }

    /// <inheritdoc cref="GetIpForwardTable2(global::Windows.Win32.Networking.WinSock.ADDRESS_FAMILY, global::Windows.Win32.NetworkManagement.IpHelper.MIB_IPFORWARD_TABLE2**)"/>
    [SupportedOSPlatform("windows6.0.6000")]
    [OverloadResolutionPriority(1)]
    internal static unsafe WIN32_ERROR GetIpForwardTable2(global::Windows.Win32.Networking.WinSock.ADDRESS_FAMILY Family, out global::Windows.Win32.NetworkManagement.IpHelper.MIB_IPFORWARD_TABLE2* Table)
    {
        fixed (global::Windows.Win32.NetworkManagement.IpHelper.MIB_IPFORWARD_TABLE2** pTable = &Table)
        {
            WIN32_ERROR __result = GetIpForwardTable2(Family, pTable);
            return __result;
        }
    }

    /// <inheritdoc cref="DeleteIpForwardEntry2(global::Windows.Win32.NetworkManagement.IpHelper.MIB_IPFORWARD_ROW2*)"/>
    [SupportedOSPlatform("windows6.0.6000")]
    [OverloadResolutionPriority(1)]
    internal static unsafe WIN32_ERROR DeleteIpForwardEntry2(in global::Windows.Win32.NetworkManagement.IpHelper.MIB_IPFORWARD_ROW2 Row)
    {
        fixed (global::Windows.Win32.NetworkManagement.IpHelper.MIB_IPFORWARD_ROW2* pRow = &Row)
        {
            WIN32_ERROR __result = DeleteIpForwardEntry2(pRow);
            return __result;
        }
    }

    /// <inheritdoc cref="ConvertInterfaceIndexToLuid(uint, global::Windows.Win32.NetworkManagement.Ndis.NET_LUID_LH*)"/>
    [SupportedOSPlatform("windows6.0.6000")]
    [OverloadResolutionPriority(1)]
    internal static unsafe WIN32_ERROR ConvertInterfaceIndexToLuid(uint InterfaceIndex, out global::Windows.Win32.NetworkManagement.Ndis.NET_LUID_LH InterfaceLuid)
    {
        fixed (global::Windows.Win32.NetworkManagement.Ndis.NET_LUID_LH* pInterfaceLuid = &InterfaceLuid)
        {
            WIN32_ERROR __result = ConvertInterfaceIndexToLuid(InterfaceIndex, pInterfaceLuid);
            return __result;
        }
    }

    /// <inheritdoc cref="ConvertInterfaceLuidToIndex(global::Windows.Win32.NetworkManagement.Ndis.NET_LUID_LH*, uint*)"/>
    [SupportedOSPlatform("windows6.0.6000")]
    [OverloadResolutionPriority(1)]
    internal static unsafe WIN32_ERROR ConvertInterfaceLuidToIndex(in global::Windows.Win32.NetworkManagement.Ndis.NET_LUID_LH InterfaceLuid, out uint InterfaceIndex)
    {
        fixed (uint* pInterfaceIndex = &InterfaceIndex)
        fixed (global::Windows.Win32.NetworkManagement.Ndis.NET_LUID_LH* pInterfaceLuid = &InterfaceLuid)
        {
            WIN32_ERROR __result = ConvertInterfaceLuidToIndex(pInterfaceLuid, pInterfaceIndex);
            return __result;
        }
    }

    /// <inheritdoc cref="GetBestInterface(uint, uint*)"/>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    internal static unsafe uint GetBestInterface(uint dwDestAddr, out uint pdwBestIfIndex)
    {
        fixed (uint* pdwBestIfIndex2 = &pdwBestIfIndex)
        {
            uint __result = GetBestInterface(dwDestAddr, pdwBestIfIndex2);
            return __result;
        }
    }

    /// <inheritdoc cref="GetExtendedTcpTable(void*, uint*, BOOL, uint, global::Windows.Win32.NetworkManagement.IpHelper.TCP_TABLE_CLASS, uint)"/>
    [SupportedOSPlatform("windows6.0.6000")]
    [OverloadResolutionPriority(1)]
    internal static unsafe uint GetExtendedTcpTable([Optional] Span<byte> pTcpTable, ref uint pdwSize, global::Windows.Win32.Foundation.BOOL bOrder, uint ulAf, global::Windows.Win32.NetworkManagement.IpHelper.TCP_TABLE_CLASS TableClass, uint Reserved)
    {
        fixed (uint* pdwSize2 = &pdwSize)
        fixed (byte* pTcpTable2 = &pTcpTable.GetPinnableReference())
        {
            uint __result = GetExtendedTcpTable(pTcpTable2, pdwSize2, bOrder, ulAf, TableClass, Reserved);
            return __result;
        }
    }

    /// <inheritdoc cref="SetTcpEntry(global::Windows.Win32.NetworkManagement.IpHelper.MIB_TCPROW_LH*)"/>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    internal static unsafe uint SetTcpEntry(in global::Windows.Win32.NetworkManagement.IpHelper.MIB_TCPROW_LH pTcpRow)
    {
        fixed (global::Windows.Win32.NetworkManagement.IpHelper.MIB_TCPROW_LH* pTcpRow2 = &pTcpRow)
        {
            uint __result = SetTcpEntry(pTcpRow2);
            return __result;
        }
    }

    /// <inheritdoc cref="SetInterfaceDnsSettings(global::System.Guid, global::Windows.Win32.NetworkManagement.IpHelper.DNS_INTERFACE_SETTINGS*)"/>
    [OverloadResolutionPriority(1)]
    internal static unsafe WIN32_ERROR SetInterfaceDnsSettings(global::System.Guid Interface, in global::Windows.Win32.NetworkManagement.IpHelper.DNS_INTERFACE_SETTINGS Settings)
    {
        fixed (global::Windows.Win32.NetworkManagement.IpHelper.DNS_INTERFACE_SETTINGS* pSettings = &Settings)
        {
            WIN32_ERROR __result = SetInterfaceDnsSettings(Interface, pSettings);
            return __result;
        }
    }
}
