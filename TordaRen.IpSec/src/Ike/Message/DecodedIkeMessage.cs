/*
 * Holds one IKE message's decoded payloads, returns the first payload of a given type, and throws
 * on any error notification among them.
 */
using TordaRen.IpSec.Constants;
using TordaRen.IpSec.Ike.Payloads;

namespace TordaRen.IpSec.Ike.Message;

public sealed class DecodedIkeMessage
{
    public DecodedIkeMessage(IReadOnlyList<IkePayloadFrame> payloads) => Payloads = payloads;

    public IReadOnlyList<IkePayloadFrame> Payloads { get; }

    public IkePayloadFrame? Find(PayloadType type) =>
        Payloads.FirstOrDefault(x => x.Type == type);

    public void ThrowOnFatalNotify(string context)
    {
        foreach (var o in Payloads)
        {
            if (!o.IsNotify)
            {
                continue;
            }

            var notifyType = NotifyPayload.GetType(o.Data);
            // Notify types below 16384 are error types in IKEv2; status types at or above it are
            // ignored.
            if ((ushort)notifyType < 16384)
            {
                throw new InvalidDataException($"{context}: {notifyType}");
            }
        }
    }
}
