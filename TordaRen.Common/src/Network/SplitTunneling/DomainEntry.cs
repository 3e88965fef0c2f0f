/*
 * A parsed split tunnel entry that holds only its raw domain text.
 */
namespace TordaRen.Common.Network.SplitTunneling;

public sealed record DomainEntry(string Raw) : SplitTunnelParsedEntry(Raw);
