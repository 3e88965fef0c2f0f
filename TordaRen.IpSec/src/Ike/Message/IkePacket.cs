using System.Security.Cryptography;

namespace TordaRen.IpSec.Ike.Message;

/// <summary>
/// Logik för IKEv2-UDP-paketet: Non-ESP-markör (RFC 3948 §2.1) och initierarens IKE_SA_INIT-meddelande.
/// </summary>
public static class IkePacket
{
    /// <summary>4 octets 00 00 00 00.</summary>
    public const int NonEspMarkerSize = 4;

    /// <summary>
    /// A span over a constant array literal does not allocate on each access.
    /// </summary>
    private static ReadOnlySpan<byte> NonEspMarker => [0x00, 0x00, 0x00, 0x00];

    public static bool StartsWithNonEspMarker(ReadOnlySpan<byte> data) =>
        data.Length >= NonEspMarkerSize && data[..NonEspMarkerSize].SequenceEqual(NonEspMarker);

    /// <summary>
    /// Hoppar förbi en inledande Non-ESP-markör (00000000) när paketet är minst
    /// 32 byte och en IKE-header följer efter markören (versionsbyten 0x20 vid
    /// offset 17 + 4 = 21). Annars returneras datat oförändrat.
    /// </summary>
    private static ReadOnlySpan<byte> WithoutNonEspMarker(ReadOnlySpan<byte> data)
    {
        // 32 = 4-byte marker + 28-byte header; anything shorter cannot hold a marker followed by a
        // full header.
        if (data.Length < 32)
            return data;
        if (!StartsWithNonEspMarker(data))
            return data;
        // With a marker present the header's version byte moves from 17 to 21; checking it stops
        // zero-leading SPI bytes from being taken as a marker.
        if (data[21] != 0x20)
            return data;
        return data[4..];
    }

    /// <summary>
    /// Wire-bilden (utan eventuell Non-ESP-markör); IKE kläms exakt till
    /// header.Total_Length och kastar om längdfältet är tokigt eller paketet
    /// trunkerat (RFC 7296 §3.1).
    /// </summary>
    public static ReadOnlySpan<byte> ToWirePacket(ReadOnlySpan<byte> data)
    {
        // The marker must go before parsing, or the version check at offset 17 fails and lengths
        // are measured from the wrong start.
        data = WithoutNonEspMarker(data);
        var header = IkeHeader.Parse(data);
        // A length below 28 cannot cover its own header and would give a slice shorter than the
        // header.
        if (header.TotalLength < IkeHeader.Size)
            throw new System.IO.InvalidDataException(
                $"IKE TotalLength field invalid ({header.TotalLength})");
        if (data.Length < header.TotalLength)
            throw new System.IO.InvalidDataException(
                $"IKE buffer shorter than TotalLength ({data.Length} < {header.TotalLength})");
        // Bytes after TotalLength are dropped, so padding or trailing data never reaches signing.
        return data[..(int)header.TotalLength];
    }

    /// <summary>
    /// InitMsgBytes som initieraren (I) skickar. Klämmer till header.Total_Length och
    /// kontrollerar att meddelandet börjar med förväntat SPIi och att längden stämmer.
    /// </summary>
    public static ReadOnlySpan<byte> ToInitiatorSignedInitMessage(
        ReadOnlySpan<byte> data,
        ReadOnlySpan<byte> expectedSpiI)
    {
        var wire = ToWirePacket(data);
        // SPIi is compared in fixed time; a leftover marker shifts the bytes and makes this fail.
        if (!CryptographicOperations.FixedTimeEquals(wire[..IkeHeader.SpiSize], expectedSpiI))
            throw new System.IO.InvalidDataException($"InitMsgBytes does not start with SPIi — the Non-ESP marker may still be present or the buffer is corrupt (first8={Convert.ToHexString(wire[..Math.Min(8, wire.Length)])}, expected={Convert.ToHexString(expectedSpiI)})");
        // After the clamp this only fails if the buffer changed, which keeps the rule that signed
        // bytes equal TotalLength.
        EnsureConsistentLength(wire);
        return wire;
    }

    /// <summary>
    /// Kasta om Total-Length-fältet inte stämmer med paketets storlek.
    /// </summary>
    public static void EnsureConsistentLength(ReadOnlySpan<byte> ikePacket)
    {
        var header = IkeHeader.Parse(ikePacket);
        if (header.TotalLength != ikePacket.Length)
            throw new System.IO.InvalidDataException($"IKE TotalLength ({header.TotalLength}) does not match packet size ({ikePacket.Length})");
    }

    /// <summary>
    /// Kasta om paketet inte är ett intakt IKEv2-paket redo att skickas över NAT-T:
    /// paketet måste börja med en giltig IKE-header (version 0x20), Total_Length måste
    /// stämma och ingen inbäddad Non-ESP-markör får finnas först.
    /// </summary>
    public static void AssertReadyForNatTSend(ReadOnlySpan<byte> ikePacket)
    {
        EnsureConsistentLength(ikePacket);
        // Offset 17 not 0x20 and offset 21 equal to 0x20 means the header sits four bytes in,
        // behind a marker that was never stripped.
        if (ikePacket.Length >= 32 && StartsWithNonEspMarker(ikePacket)
            && ikePacket[17] != 0x20 && ikePacket[21] == 0x20)
            throw new System.InvalidOperationException("IKE packet contains an embedded Non-ESP marker; ICV was computed on the wrong octets");
        // Reached after EnsureConsistentLength, which already rejected a bad version through
        // Parse; this repeats the check with a clearer error.
        if (ikePacket[17] != 0x20)
            throw new System.InvalidOperationException($"IKE packet does not start with a valid IKE header (version=0x{ikePacket[17]:X2})");
    }
}
