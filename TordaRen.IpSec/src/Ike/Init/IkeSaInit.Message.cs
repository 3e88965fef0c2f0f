using TordaRen.IpSec.Constants;
using TordaRen.IpSec.Ike.Message;

namespace TordaRen.IpSec.Ike.Init;

public partial class IkeSaInit
{
    /// <summary>
    /// A plaintext message from this initiator: the IKE header (responder SPI still zero) and the payload chain.
    /// </summary>
    private byte[] AssembleMessage(ExchangeType exchange, IkeFlags flags, uint messageId, IReadOnlyList<IkePayload> payloads)
    {
        var body = PayloadExt.SerializeAndConcat(payloads);
        var message = new byte[IkeHeader.Size + body.Length];
        IkeHeader.Create(SpiI, stackalloc byte[IkeHeader.SpiSize], payloads[0].Type, exchange, flags, messageId, (uint)message.Length)
            .WriteTo(message);
        body.CopyTo(message, IkeHeader.Size);
        return message;
    }
}
