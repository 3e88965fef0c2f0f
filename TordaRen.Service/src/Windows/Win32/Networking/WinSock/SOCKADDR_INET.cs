using System.Runtime.InteropServices;

namespace Windows.Win32.Networking.WinSock;

internal enum ADDRESS_FAMILY : ushort
{
	AF_UNSPEC = 0,
	AF_INET = 2,
	AF_INET6 = 23,
}

/// <summary>An IPv4 address as in_addr holds it: four bytes in network order.</summary>
internal struct IN_ADDR
{
	internal _S_un_e__Union S_un;

	[StructLayout(LayoutKind.Explicit)]
	internal struct _S_un_e__Union
	{
		[FieldOffset(0)]
		internal uint S_addr;
	}
}

internal struct SOCKADDR_IN
{
	internal ADDRESS_FAMILY sin_family;
	internal ushort sin_port;
	internal IN_ADDR sin_addr;
	internal ulong sin_zero;
}

/// <summary>An IPv4 or IPv6 socket address; the family field overlays both (28 bytes, the IPv6 size).</summary>
[StructLayout(LayoutKind.Explicit, Size = 28)]
internal struct SOCKADDR_INET
{
	[FieldOffset(0)]
	internal SOCKADDR_IN Ipv4;

	[FieldOffset(0)]
	internal ADDRESS_FAMILY si_family;
}
