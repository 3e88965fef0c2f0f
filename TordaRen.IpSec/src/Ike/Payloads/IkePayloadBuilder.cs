/*
 * Lays out outgoing IKE payload bodies field by field in big-endian order, and
 * PayloadExt.ToPayload wraps most of them under their payload type. ComputeNatHash serves both
 * sides of NAT detection: BuildNatNotify sends its hashes, and CheckNatDetected compares the
 * peer's hashes against ones recomputed for the local and remote endpoints.
 */
using TordaRen.IpSec.Algos;
using TordaRen.IpSec.Constants;
using TordaRen.IpSec.Ike.Init;
using TordaRen.IpSec.Ike.Message;
using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace TordaRen.IpSec.Ike.Payloads;

public static class IkePayloadBuilder
{
    private const int TsHeaderSize = 4;
    private const int TsSelectorCount = 1;
    private const byte TsTypeIpv4AddrRange = 7;
    private const int TsIpv4SelectorSize = 16;
    private const ushort TsAllPorts = 0xFFFF;
    private const int TsEndPortOffset = 6;
    private const int TsEndIpOffset = 12;

    private const byte CertTypeX509Signature = 4;
    public const int AuthHeaderSize = 4;
    private const int DeleteHeaderSize = 4;
    private const int UdpPortSize = 2;
    public static IkePayload BuildTsi() => BuildTsPayload(PayloadType.TrafficSelectorInitiator);
    public static IkePayload BuildTsr() => BuildTsPayload(PayloadType.TrafficSelectorResponder);

    private static IkePayload BuildTsPayload(PayloadType type)
    {
        var payload = new byte[TsHeaderSize + TsIpv4SelectorSize];

        payload[0] = TsSelectorCount;
        payload[4] = TsTypeIpv4AddrRange;
        // Offset 6 holds the selector length, written as 16.
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(TsEndPortOffset), TsIpv4SelectorSize);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(10), TsAllPorts);
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(TsIpv4SelectorSize), 0xFFFFFFFF);

        return PayloadExt.ToPayload(type, payload);
    }
    /// <summary>
    /// Encoding 4 is X.509 signature; no certification authority hashes follow.
    /// </summary>
    public static IkePayload BuildCertReq() => PayloadExt.ToPayload(PayloadType.CertReq, new byte[] { CertTypeX509Signature });

    /// <summary>
    /// Protocol ID 1 (IKE), SPI size 0 and no SPIs.
    /// </summary>
    public static IkePayload BuildDeleteIkeSa() => PayloadExt.ToPayload(PayloadType.Delete, new byte[] { 1, 0, 0, 0 });

    /// <summary>
    /// Protocol ID 3 (ESP), SPI size 4 and one SPI, then the given SPI after the 4-byte header.
    /// </summary>
    public static IkePayload BuildDeleteChildSa(byte[] inboundSpi)
    {
        var payload = new byte[DeleteHeaderSize + inboundSpi.Length];
        payload[0] = 3;
        payload[1] = 4;
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(2), 1);
        inboundSpi.CopyTo(payload, DeleteHeaderSize);
        return PayloadExt.ToPayload(PayloadType.Delete, payload);
    }

    public static IkePayload BuildRekeySaNotify(byte[] replacedInboundSpi)
    {
        var notifyData = new byte[DeleteHeaderSize + replacedInboundSpi.Length];
        notifyData[0] = 3; // Protocol ID
        notifyData[1] = 4; // SPI Size
        // Fills bytes 2-3 with the type; the protocol and SPI size above sit in the bytes
        // WriteHeader leaves alone.
        NotifyPayload.WriteHeader(notifyData, NotifyType.RekeySa);
        replacedInboundSpi.CopyTo(notifyData, DeleteHeaderSize);
        return PayloadExt.ToPayload(PayloadType.Notify, notifyData);
    }

    public static IkePayload BuildEmptyNotify(NotifyType type)
    {
        var notifyData = new byte[DeleteHeaderSize]; // 4 bytes, no SPI, no data
        NotifyPayload.WriteHeader(notifyData, type);
        return PayloadExt.ToPayload(PayloadType.Notify, notifyData);
    }

    public static IkePayload BuildEapOnlyNotify()
    {
        var notifyData = new byte[DeleteHeaderSize]; // 4 bytes, no SPI, no data
        NotifyPayload.WriteHeader(notifyData, NotifyType.EapOnlyAuthentication);
        return PayloadExt.ToPayload(PayloadType.Notify, notifyData);
    }

    //https://datatracker.ietf.org/doc/html/rfc5996#section-3.8
    public static IkePayload BuildAuthPayload(byte[] authData)
    {
        // Layout is the auth method byte, three reserved zero bytes, then the authentication data
        // unchanged.
        var payload = new byte[AuthHeaderSize + authData.Length];
        payload[0] = (byte)AuthMethod.SharedKeyMic;
        authData.CopyTo(payload, AuthHeaderSize);
        return PayloadExt.ToPayload(PayloadType.Auth, payload);
    }

    /// <summary>
    /// Returns a bare ID body: the type byte and three reserved bytes, followed by the IPv4 address
    /// bytes for Ipv4Address or the name's UTF-8 bytes otherwise. An unparsable address throws
    /// FormatException.
    /// </summary>
    public static byte[] BuildIdBody(string userName, IdType idType)
    {
        var userData = idType == IdType.Ipv4Address
            ? IPAddress.Parse(userName).GetAddressBytes()
            : Encoding.UTF8.GetBytes(userName);

        var idBody = new byte[DeleteHeaderSize + userData.Length];
        idBody[0] = (byte)idType;
        userData.CopyTo(idBody, DeleteHeaderSize);
        return idBody;
    }

    /// <summary>
    /// Hashes SPIi(8) | SPIr(8) | IPv4 address(4) | port(2, big-endian), 22 bytes in all, into
    /// destination with SHA-1. An IPv6 endpoint's 16 address bytes don't fit the 4-byte slot, so
    /// the copy throws.
    /// </summary>
    internal static void ComputeNatHash(
        ReadOnlySpan<byte> spiI, ReadOnlySpan<byte> spiR,
        IPEndPoint ep, Span<byte> destination)
    {
        Span<byte> combined = stackalloc byte[8 + 8 + 4 + 2];
        spiI.CopyTo(combined);
        spiR.CopyTo(combined.Slice(8));
        ep.Address.GetAddressBytes().CopyTo(combined.Slice(16));
        BinaryPrimitives.WriteUInt16BigEndian(combined.Slice(20), (ushort)ep.Port);
        Sha1.GetHash(combined, destination);
    }

    public static IkePayload BuildNatNotify(
        ReadOnlySpan<byte> spiI, NotifyType type,
        IPEndPoint subject, ReadOnlySpan<byte> spiR)
    {
        // Notify header then the hash directly, with no SPI.
        var payload = new byte[NotifyPayload.HeaderSize + Sha1.HashSizeInBytes];
        NotifyPayload.WriteHeader(payload, type);
        ComputeNatHash(spiI, spiR, subject, payload.AsSpan(NotifyPayload.HeaderSize));
        return PayloadExt.ToPayload(PayloadType.Notify, payload);
    }

    public static IkePayload BuildCookieNotify(ReadOnlySpan<byte> cookieData)
        => BuildDataNotify(NotifyType.Cookie, cookieData);

    public static IkePayload BuildCookie2Notify(ReadOnlySpan<byte> cookie2Data)
        => BuildDataNotify(NotifyType.Cookie2, cookie2Data);

    /// <summary>
    /// Notify header followed by the caller's bytes verbatim.
    /// </summary>
    private static IkePayload BuildDataNotify(NotifyType type, ReadOnlySpan<byte> notifyData)
    {
        var payload = new byte[NotifyPayload.HeaderSize + notifyData.Length];
        NotifyPayload.WriteHeader(payload, type);
        notifyData.CopyTo(payload.AsSpan(NotifyPayload.HeaderSize));
        return PayloadExt.ToPayload(PayloadType.Notify, payload);
    }

    /// <summary>
    /// Returns true at the first NAT detection hash that differs from the locally computed one,
    /// meaning an address or port was rewritten in transit. Returns false when all hashes match or
    /// none exist, and skips data shorter than a hash.
    /// </summary>
    internal static bool CheckNatDetected(IReadOnlyList<IkePayload> payloads,
        ReadOnlySpan<byte> spiI, ReadOnlySpan<byte> spiR,
        IPEndPoint local, IPEndPoint remote)
    {
        Span<byte> expected = stackalloc byte[Sha1.HashSizeInBytes];

        foreach (var p in payloads)
        {
            if (p.Type != PayloadType.Notify)
            {
                continue;
            }
            var data = NotifyPayload.GetData(p.Data);
            if (data.Length < Sha1.HashSizeInBytes)
            {
                continue;
            }

            var type = NotifyPayload.GetType(p.Data);
            if (type != NotifyType.NatDetectionSourceIp && type != NotifyType.NatDetectionDestinationIp)
            {
                continue;
            }

            // Source-IP hashes describe the peer's sending endpoint, which is our remote;
            // destination-IP hashes describe where it sent to, which is our local.
            var subject = type == NotifyType.NatDetectionSourceIp ? remote : local;
            ComputeNatHash(spiI, spiR, subject, expected);

            if (!data[..Sha1.HashSizeInBytes].SequenceEqual(expected))
            {
                return true;
            }
            // Match: this side's hash is correct — keep scanning for a mismatch.
        }

        return false;
    }
    /// <summary>
    /// Concatenates the transforms and prefixes an 8-byte proposal header plus the SPI. For
    /// example, a 4-byte SPI with transforms of 12 and 8 bytes gives length 12 + 20 = 32 and a
    /// transform count of 2.
    /// </summary>
    internal static byte[] BuildSaProposal(byte proposalNum, ProtocolId protocol, ReadOnlySpan<byte> spi, ReadOnlySpan<byte[]> transforms, bool isLast)
    {
        var totalInnerLen = 0;
        foreach (var t in transforms)
        {
            totalInnerLen += t.Length;
        }

        var inner = new byte[totalInnerLen];
        var pos = 0;
        foreach (var t in transforms)
        {
            t.CopyTo(inner, pos);
            pos += t.Length;
        }

        // Header: Last(1) + Reserved(1) + Length(2) + Num(1) + Proto(1) + SpiSize(1) + NumTrans(1) + Spi
        var proposalHeaderSize = 8 + spi.Length;
        var result = new byte[proposalHeaderSize + inner.Length];

        // 0 marks the last proposal; 2 means another proposal follows.
        result[0] = isLast ? (byte)0 : (byte)2;
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(2), (ushort)(proposalHeaderSize + inner.Length));
        result[4] = proposalNum;
        result[5] = (byte)protocol;
        result[6] = (byte)spi.Length;
        result[7] = (byte)transforms.Length;
        spi.CopyTo(result.AsSpan(8));
        inner.AsSpan().CopyTo(result.AsSpan(proposalHeaderSize));

        return result;
    }

    /// <summary>
    /// Returns an 8-byte transform, or 12 bytes when keyLen is positive: last/more flag, reserved,
    /// length, type, reserved, transform ID, then the optional attribute.
    /// </summary>
    internal static byte[] BuildSaTransform(TransformType type, ushort id, int keyLen, bool last)
    {
        // Encryption transforms need a key length attribute (AES = 128/192/256). Other types are AttrLen 0.
        var hasKeyLen = keyLen > 0;
        var tLen = 8 + (hasKeyLen ? 4 : 0);
        var t = new byte[tLen];

        t[0] = last ? (byte)0 : (byte)3;
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(2), (ushort)tLen);

        t[4] = (byte)type;
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(6), id);

        if (hasKeyLen)
        {
            // The high bit selects the fixed-length attribute format, and the low bits give
            // attribute type 14, key length, whose value in bits follows.
            BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(8), 0x800E); // Key Length attribute
            BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(10), (ushort)keyLen);
        }

        return t;
    }
}
