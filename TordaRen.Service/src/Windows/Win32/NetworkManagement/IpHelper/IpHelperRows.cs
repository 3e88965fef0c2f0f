using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.Ndis;
using Windows.Win32.Networking.WinSock;

// The IP helper rows and enums the tunnel configuration and TCP reset use, laid out as netioapi.h,
// nldef.h and tcpmib.h declare them.
namespace Windows.Win32.NetworkManagement.IpHelper
{
	internal enum NL_ROUTE_PROTOCOL
	{
		RouteProtocolOther = 1,
		RouteProtocolLocal = 2,
		RouteProtocolNetMgmt = 3,
	}

	internal enum NL_ROUTE_ORIGIN
	{
		NlroManual = 0,
	}

	internal enum NL_PREFIX_ORIGIN
	{
		IpPrefixOriginOther = 0,
		IpPrefixOriginManual = 1,
	}

	internal enum NL_SUFFIX_ORIGIN
	{
		NlsoOther = 0,
		NlsoManual = 1,
	}

	internal enum NL_DAD_STATE
	{
		NldsInvalid = 0,
		NldsTentative = 1,
		NldsDuplicate = 2,
		NldsDeprecated = 3,
		NldsPreferred = 4,
	}

	internal enum MIB_TCP_STATE
	{
		MIB_TCP_STATE_CLOSED = 1,
		MIB_TCP_STATE_LISTEN = 2,
		MIB_TCP_STATE_SYN_SENT = 3,
		MIB_TCP_STATE_SYN_RCVD = 4,
		MIB_TCP_STATE_ESTAB = 5,
		MIB_TCP_STATE_FIN_WAIT1 = 6,
		MIB_TCP_STATE_FIN_WAIT2 = 7,
		MIB_TCP_STATE_CLOSE_WAIT = 8,
		MIB_TCP_STATE_CLOSING = 9,
		MIB_TCP_STATE_LAST_ACK = 10,
		MIB_TCP_STATE_TIME_WAIT = 11,
		MIB_TCP_STATE_DELETE_TCB = 12,
	}

	internal enum TCP_TABLE_CLASS
	{
		TCP_TABLE_BASIC_LISTENER = 0,
		TCP_TABLE_BASIC_CONNECTIONS = 1,
		TCP_TABLE_BASIC_ALL = 2,
		TCP_TABLE_OWNER_PID_LISTENER = 3,
		TCP_TABLE_OWNER_PID_CONNECTIONS = 4,
		TCP_TABLE_OWNER_PID_ALL = 5,
	}

	internal struct IP_ADDRESS_PREFIX
	{
		internal SOCKADDR_INET Prefix;
		internal byte PrefixLength;
	}

	internal struct MIB_UNICASTIPADDRESS_ROW
	{
		internal SOCKADDR_INET Address;
		internal NET_LUID_LH InterfaceLuid;
		internal uint InterfaceIndex;
		internal NL_PREFIX_ORIGIN PrefixOrigin;
		internal NL_SUFFIX_ORIGIN SuffixOrigin;
		internal uint ValidLifetime;
		internal uint PreferredLifetime;
		internal byte OnLinkPrefixLength;
		internal BOOLEAN SkipAsSource;
		internal NL_DAD_STATE DadState;
		internal uint ScopeId;
		internal long CreationTimeStamp;
	}

	internal struct MIB_IPFORWARD_ROW2
	{
		internal NET_LUID_LH InterfaceLuid;
		internal uint InterfaceIndex;
		internal IP_ADDRESS_PREFIX DestinationPrefix;
		internal SOCKADDR_INET NextHop;
		internal byte SitePrefixLength;
		internal uint ValidLifetime;
		internal uint PreferredLifetime;
		internal uint Metric;
		internal NL_ROUTE_PROTOCOL Protocol;
		internal BOOLEAN Loopback;
		internal BOOLEAN AutoconfigureAddress;
		internal BOOLEAN Publish;
		internal BOOLEAN Immortal;
		internal uint Age;
		internal NL_ROUTE_ORIGIN Origin;
	}

	internal struct MIB_IPINTERFACE_ROW
	{
		internal ADDRESS_FAMILY Family;
		internal NET_LUID_LH InterfaceLuid;
		internal uint InterfaceIndex;
		internal uint MaxReassemblySize;
		internal ulong InterfaceIdentifier;
		internal uint MinRouterAdvertisementInterval;
		internal uint MaxRouterAdvertisementInterval;
		internal BOOLEAN AdvertisingEnabled;
		internal BOOLEAN ForwardingEnabled;
		internal BOOLEAN WeakHostSend;
		internal BOOLEAN WeakHostReceive;
		internal BOOLEAN UseAutomaticMetric;
		internal BOOLEAN UseNeighborUnreachabilityDetection;
		internal BOOLEAN ManagedAddressConfigurationSupported;
		internal BOOLEAN OtherStatefulConfigurationSupported;
		internal BOOLEAN AdvertiseDefaultRoute;
		internal int RouterDiscoveryBehavior;
		internal uint DadTransmits;
		internal uint BaseReachableTime;
		internal uint RetransmitTime;
		internal uint PathMtuDiscoveryTimeout;
		internal int LinkLocalAddressBehavior;
		internal uint LinkLocalAddressTimeout;
		internal __uint_16 ZoneIndices;
		internal uint SitePrefixLength;
		internal uint Metric;
		internal uint NlMtu;
		internal BOOLEAN Connected;
		internal BOOLEAN SupportsWakeUpPatterns;
		internal BOOLEAN SupportsNeighborDiscovery;
		internal BOOLEAN SupportsRouterDiscovery;
		internal uint ReachableTime;
		internal NL_INTERFACE_OFFLOAD_ROD TransmitOffload;
		internal NL_INTERFACE_OFFLOAD_ROD ReceiveOffload;
		internal BOOLEAN DisableDefaultRoutes;
	}

	internal struct MIB_TCPROW_LH
	{
		internal _Anonymous_e__Union Anonymous;
		internal uint dwLocalAddr;
		internal uint dwLocalPort;
		internal uint dwRemoteAddr;
		internal uint dwRemotePort;

		[global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
		internal struct _Anonymous_e__Union
		{
			[global::System.Runtime.InteropServices.FieldOffset(0)]
			internal uint State;

			[global::System.Runtime.InteropServices.FieldOffset(0)]
			internal MIB_TCP_STATE dwState;
		}
	}

	internal struct DNS_INTERFACE_SETTINGS
	{
		internal uint Version;
		internal ulong Flags;
		internal PWSTR Domain;
		internal PWSTR NameServer;
		internal PWSTR SearchList;
		internal uint RegistrationEnabled;
		internal uint RegisterAdapterName;
		internal uint EnableLLMNR;
		internal uint QueryAdapterName;
		internal PWSTR ProfileNameServer;
	}
}
