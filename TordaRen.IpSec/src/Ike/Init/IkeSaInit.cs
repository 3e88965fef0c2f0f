/*
 * Generates the initiator's IKE_SA_INIT state at construction: a random 8-byte SPIi, a 32-byte
 * nonce Ni and a group 14 DH key pair. BuildInitiation assembles the request from them, and GetGxy
 * later combines the private key with the responder's public value. Dispose zeroes the private key
 * and Ni, so every use of them must happen before disposal.
 */
using System.Net;
using System.Security.Cryptography;
using TordaRen.IpSec.Constants;
using TordaRen.IpSec.Ike.Message;
using TordaRen.IpSec.Ike.Payloads;

namespace TordaRen.IpSec.Ike.Init;

public partial class IkeSaInit : IDisposable
{
    private const int NonceSize = 32;

    private readonly byte[] _dhPriv;
    private readonly byte[] _dhPub;

    public byte[] SpiI { get; }
    public byte[] Ni { get; }

    public IkeSaInit()
    {
        SpiI = RandomNumberGenerator.GetBytes(8);
        Ni = RandomNumberGenerator.GetBytes(NonceSize);

        (_dhPriv, _dhPub) = Algos.Dh.DhGroup14.GenerateKeyPair();
    }

    /// <summary>
    /// When a cookie is given, for example on a retry, its notify is placed first, ahead of the SA
    /// payload.
    /// </summary>
    public ReadOnlySpan<byte> BuildInitiation(IPEndPoint local, IPEndPoint remote, byte[]? cookie = null)
    {
        // Scratch buffer shared by both NAT-detection builds.
        Span<byte> spiSpan = stackalloc byte[8];

        var payloads = new List<IkePayload>(7);
        if (cookie is { Length: > 0 })
            payloads.Add(IkePayloadBuilder.BuildCookieNotify(cookie));

        payloads.Add(NegotiatedIkeSaAlgorithms.BuildProposal());
        payloads.Add(PayloadExt.ToPayload(PayloadType.Ke, GetKeI()));
        payloads.Add(PayloadExt.ToPayload(PayloadType.Nonce, Ni));
        payloads.Add(IkePayloadBuilder.BuildEmptyNotify(NotifyType.Ikev2FragmentationSupported));
        // The NAT-detection notifies are computed from SPIi and the local and remote endpoints
        // respectively.
        payloads.Add(IkePayloadBuilder.BuildNatNotify(SpiI, NotifyType.NatDetectionSourceIp, local, spiSpan));
        payloads.Add(IkePayloadBuilder.BuildNatNotify(SpiI, NotifyType.NatDetectionDestinationIp, remote, spiSpan));

        var msg = AssembleMessage(ExchangeType.IkeSaInit, IkeFlags.Initiator, 0u, payloads);
        return IkePacket.ToInitiatorSignedInitMessage(msg, SpiI);
    }

    private byte[] GetKeI()
    {
        // 14 is the DH group number matching the group 14 public value in _dhPub.
        return KePayload.Build(14, _dhPub);
    }

    public byte[] GetGxy(ReadOnlySpan<byte> serverDhPub)
    {
        return Algos.Dh.DhGroup14.ComputeSharedSecret(_dhPriv, serverDhPub);
    }

    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(_dhPriv);
        CryptographicOperations.ZeroMemory(Ni);
    }
}
