/*
 * Reads and writes notification bodies, whose 2-byte notify type sits after the protocol ID and
 * SPI size.
 */
using TordaRen.IpSec.Constants;
using System.Buffers.Binary;

namespace TordaRen.IpSec.Ike.Payloads;

//https://tools.ietf.org/html/rfc5996#section-3.10
internal static class NotifyPayload
{
	public const int HeaderSize = 4;
	private const int TypeOffset = 2;
	private const int DataOffsetNoSpi = 4;

    public static NotifyType GetType(ReadOnlySpan<byte> data)
        => (NotifyType)BinaryPrimitives.ReadUInt16BigEndian(data[TypeOffset..]);

    /// <summary>
    /// Assumes no SPI; bodies of 4 bytes or fewer give empty data.
    /// </summary>
    public static ReadOnlySpan<byte> GetData(ReadOnlySpan<byte> data)
        => data.Length <= DataOffsetNoSpi ? [] : data[DataOffsetNoSpi..];

    /// <summary>
    /// Only the type is written; bytes 0-1 keep whatever the caller put there.
    /// </summary>
    public static void WriteHeader(Span<byte> destination, NotifyType type)
        => BinaryPrimitives.WriteUInt16BigEndian(destination[TypeOffset..], (ushort)type);
}
