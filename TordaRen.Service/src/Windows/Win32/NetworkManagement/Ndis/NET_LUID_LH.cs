namespace Windows.Win32.NetworkManagement.Ndis;

/// <summary>The 64-bit locally unique identifier of a network interface.</summary>
internal struct NET_LUID_LH
{
	internal ulong Value;
}
