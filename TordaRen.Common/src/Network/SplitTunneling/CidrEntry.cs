/*
 * A parsed split tunnel entry for a network address and its prefix length.
 */
using System.Net;

namespace TordaRen.Common.Network.SplitTunneling;

public sealed record CidrEntry(string Raw, IPAddress Network, int PrefixLength) : SplitTunnelParsedEntry(Raw);
