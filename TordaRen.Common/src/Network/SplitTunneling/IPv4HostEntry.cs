/*
 * A parsed split tunnel entry for one host address, kept with its raw text.
 */
using System.Net;

namespace TordaRen.Common.Network.SplitTunneling;

public sealed record IPv4HostEntry(string Raw, IPAddress Address) : SplitTunnelParsedEntry(Raw);
