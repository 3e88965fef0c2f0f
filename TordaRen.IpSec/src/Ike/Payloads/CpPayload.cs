using System;
using System.Buffers.Binary;
using System.Net;
using TordaRen.IpSec.Constants;

namespace TordaRen.IpSec.Ike.Payloads;

/// <summary>
/// RFC 7296 §3.15 + §3.15.1 + §3.15.3 — CFG_REQUEST / CFG_REPLY payload.
///
/// Scope: IPv4 internal-IP assignment from the gateway.
/// </summary>
internal static class CpPayload
{
    public const int PayloadHeaderSize = 4;     // cfg-type(1)+reserved(3)
    public const int AttrHeaderSize = 4;        // TLV (type 2 + length 2)
    public const int Ipv4AddressSize = 4;

    private const ushort TvFlagMask = 0x8000;   // "Type"/Value-format bit (high bit of AttrType field)
    private const ushort AttrTypeMask = 0x7FFF;

    /// <summary>
    /// Build a CFG_REQUEST asking for IPv4 assignment + DNS + NBNS.
    /// </summary>
    public static byte[] BuildRequest()
    {
        var attrs = new[]
        {
            CpAttrType.InternalIp4Address,
            CpAttrType.InternalIp4Dns,
            CpAttrType.InternalIp4Nbns,
        };

        // Each requested attribute is a bare 4-byte header, so three attributes make a 4 + 3*4 =
        // 16 byte buffer.
        var buf = new byte[PayloadHeaderSize + attrs.Length * AttrHeaderSize];

        // Configuration header
        buf[0] = (byte)CfgType.CfgRequest;

        // Attributes start right after cfg-type and the three reserved bytes, which stay zero from
        // allocation.
        int idx = PayloadHeaderSize;
        foreach (var attr in attrs)
        {
            // Type-only TLV: length = 0
            BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(idx), (ushort)attr);
            // Length already 0 (zero-init)
            idx += AttrHeaderSize;
        }

        return buf;
    }

    /// <summary>
    /// Parse a CFG_REPLY buffer (the payload data, NOT including the 4-byte
    /// payload header — caller strips that). Returns the assigned IPv4
    /// address + optional DNS server, or null address if no IP attribute
    /// was present.
    /// </summary>
    public static (IPAddress? Address, IPAddress? Dns) ParseReply(ReadOnlySpan<byte> data)
    {
        // Despite the summary, byte 0 is read as the cfg-type and attributes start at offset 4, so
        // the buffer must begin with the configuration header.
        if (data.Length < PayloadHeaderSize || (CfgType)data[0] != CfgType.CfgReply)
            return (null, null);

        IPAddress? addr = null;
        IPAddress? dns  = null;

        int idx = PayloadHeaderSize;
        // Stops at the first incomplete header; trailing bytes shorter than four are ignored.
        while (idx + AttrHeaderSize <= data.Length)
        {
            var rawType = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(idx));
            var length  = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(idx + 2));
            idx += AttrHeaderSize;

            bool isTv = (rawType & TvFlagMask) != 0;
            var type = (CpAttrType)(rawType & AttrTypeMask);

            // Only TLV attributes carry a length-prefixed value; for TV attributes the second
            // field is not a byte count, so it is never used to advance.
            if (!isTv)
            {
                // A declared length running past the buffer ends parsing, keeping whatever address
                // and DNS were already found.
                if (idx + length > data.Length) break;
                var value = data.Slice(idx, length);

                switch (type)
                {
                    // Values that are not exactly four bytes are skipped; a later matching
                    // attribute overwrites an earlier one.
                    case CpAttrType.InternalIp4Address when length == Ipv4AddressSize:
                        addr = new IPAddress(value);
                        break;
                    case CpAttrType.InternalIp4Dns when length == Ipv4AddressSize:
                        dns = new IPAddress(value);
                        break;
                }
                idx += length;
            }
            // TV attributes are ignored; idx is already past their 4-byte header.
        }

        return (addr, dns);
    }
}
