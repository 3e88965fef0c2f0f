/*
 * Outcomes the inbound IKE parser returns for each received datagram; each nested record is one
 * kind of result, and some carry the SPI, rekey flag or raw request the caller acts on.
 */
namespace TordaRen.Tunnel.Ipsec;

internal abstract record IkeInboundMessage
{
    public sealed record Ignored : IkeInboundMessage;

    public sealed record ResponseDelivered : IkeInboundMessage;

    public sealed record DpdRequestReceived : IkeInboundMessage;

    public sealed record ChildSaDeleteReceived(byte[] ServerInboundSpi) : IkeInboundMessage;

    public sealed record IkeSaDeleteReceived(bool DuringRekey) : IkeInboundMessage;

    public sealed record ServerChildSaRekeyRequested(byte[] RawRequest, uint MessageId) : IkeInboundMessage;

    public sealed record UnhandledRequest : IkeInboundMessage;
}
