using System.Buffers.Binary;

namespace TordaRen.IpSec.Ike.Auth.EapMsChapV2;

/// <summary>
/// MD4 hash, used for the MSCHAPv2 NT password hash.
/// </summary>
internal static class Md4
{
    /// <summary>MD4 step table: [word index, rotation amount] per round.</summary>
    private static readonly (int WordIndex, int RotationShift)[] Round1Steps =
    [
        (0, 3), (1, 7), (2, 11), (3, 19),
        (4, 3), (5, 7), (6, 11), (7, 19),
        (8, 3), (9, 7), (10, 11), (11, 19),
        (12, 3), (13, 7), (14, 11), (15, 19),
    ];

    /// <summary>
    /// Same 16 words as round 1, taken in a different order with their own rotations.
    /// </summary>
    private static readonly (int WordIndex, int RotationShift)[] Round2Steps =
    [
        (0, 3), (4, 5), (8, 9), (12, 13),
        (1, 3), (5, 5), (9, 9), (13, 13),
        (2, 3), (6, 5), (10, 9), (14, 13),
        (3, 3), (7, 5), (11, 9), (15, 13),
    ];

    private static readonly (int WordIndex, int RotationShift)[] Round3Steps =
    [
        (0, 3), (8, 9), (4, 11), (12, 15),
        (2, 3), (10, 9), (6, 11), (14, 15),
        (1, 3), (9, 9), (5, 11), (13, 15),
        (3, 3), (11, 9), (7, 11), (15, 15),
    ];

    /// <summary>MD4 block size: 512 bits = 64 bytes.</summary>
    private const int BlockSizeBytes = 64;

    /// <summary>Length field size: 8 bytes (64-bit)</summary>
    private const int LengthFieldSizeBytes = 8;

    /// <summary>Number of 32-bit words per MD4 block</summary>
    private const int WordsPerBlock = 16;

    /// <summary>MD4 padding byte: 0x80 marks end of message data</summary>
    private const byte PaddingByte = 128;

    /// <summary>Standard byte to bit conversion: 8 bits per byte</summary>
    private const int BitsPerByte = 8;

    // Initial hash values (MD4 standard constants)
    private const uint InitA = 0x67452301;
    private const uint InitB = 0xefcdab89;
    private const uint InitC = 0x98badcfe;
    private const uint InitD = 0x10325476;

    // Round constants (MD4 standard)
    private const uint Round2Constant = 0x5a827999;
    private const uint Round3Constant = 0x6ed9eba1;

    /// <summary>
    /// Computes the MD4 hash of the input byte array.
    /// </summary>
    /// <param name="input">Input byte array</param>
    /// <param name="result">Output span for the 16-byte hash result</param>
    public static void Hash(ReadOnlySpan<byte> input, Span<byte> result)
    {
        // Left rotation
        uint Rol(uint x, int n) => (x << n) | (x >> (32 - n));

        // Three basic MD4 functions
        uint F(uint x, uint y, uint z) => (x & y) | (~x & z);
        uint G(uint x, uint y, uint z) => (x & y) | (x & z) | (y & z);
        uint H(uint x, uint y, uint z) => x ^ y ^ z;

        var a1 = InitA;
        var b1 = InitB;
        var c1 = InitC;
        var d1 = InitD;

        // Calculate padding length: distance to next 56-byte boundary (with 8-byte length field)
        var totalWithOneBytePadding = input.Length + 1;
        // Remainder of message plus the 0x80 byte within a 64-byte block; padding must bring this
        // to 56 so the 8-byte length ends the block.
        var remainder = totalWithOneBytePadding % BlockSizeBytes;
        var spaceNeededBeforeLength = BlockSizeBytes - LengthFieldSizeBytes; // 56 bytes
        // Double modulo keeps the value non-negative in C#; the +1 counts the 0x80 byte. Example:
        // 3-byte input gives remainder 4, padding 53, padded length 64.
        var paddingLength = ((spaceNeededBeforeLength - remainder) % BlockSizeBytes + BlockSizeBytes) % BlockSizeBytes + 1;

        // Create array with padding
        var paddedArray = new byte[input.Length + paddingLength + LengthFieldSizeBytes];
        input.CopyTo(paddedArray);
        paddedArray[input.Length] = PaddingByte;

        // Write message length in bits (64-bit little endian) at the end
        var lengthInBits = (ulong)input.Length * BitsPerByte;
        // Length is in bits, little endian, in the last 8 bytes; the padded length is always a
        // multiple of 64.
        BinaryPrimitives.WriteUInt64LittleEndian(paddedArray.AsSpan(paddedArray.Length - LengthFieldSizeBytes), lengthInBits);

        // Process in 512-bit blocks using span for alloc-free word reads
        Span<uint> words = stackalloc uint[WordsPerBlock];
        // Every chunk is exactly 64 bytes, so the 16 word reads never run past the array.
        for (var chunkStart = 0; chunkStart < paddedArray.Length; chunkStart += BlockSizeBytes)
        {
            for (var w = 0; w < WordsPerBlock; w++)
                words[w] = BinaryPrimitives.ReadUInt32LittleEndian(paddedArray.AsSpan(chunkStart + w * 4));

            // Save current hash values
            var savedA = a1;
            var savedB = b1;
            var savedC = c1;
            var savedD = d1;

            // Round 1 using F function and 3, 7, 11, 19 rotation
            foreach (var (wordIndex, rotationShift) in Round1Steps)
            {
                // Unsigned addition wraps mod 2^32, which MD4 relies on; the register rotation
                // below makes each step act on the next of a, d, c, b.
                a1 = Rol(a1 + F(b1, c1, d1) + words[wordIndex], rotationShift);
                var temp = d1;
                d1 = c1;
                c1 = b1;
                b1 = a1;
                a1 = temp;
            }

            // Round 2 using G function and 3, 5, 9, 13 rotation
            foreach (var (wordIndex, rotationShift) in Round2Steps)
            {
                // Round 2 visits words column-wise (0, 4, 8, 12, ...) and adds its own constant.
                a1 = Rol(a1 + G(b1, c1, d1) + words[wordIndex] + Round2Constant, rotationShift);
                var temp = d1;
                d1 = c1;
                c1 = b1;
                b1 = a1;
                a1 = temp;
            }

            // Round 3 using H function and 3, 9, 11, 15 rotation
            foreach (var (wordIndex, rotationShift) in Round3Steps)
            {
                // Round 3 visits words in bit-reversed index order.
                a1 = Rol(a1 + H(b1, c1, d1) + words[wordIndex] + Round3Constant, rotationShift);
                var temp = d1;
                d1 = c1;
                c1 = b1;
                b1 = a1;
                a1 = temp;
            }

            // Addition: add temporary variables back
            a1 += savedA;
            b1 += savedB;
            c1 += savedC;
            d1 += savedD;
        }

        // Output result (16 bytes, little endian)
        BinaryPrimitives.WriteUInt32LittleEndian(result, a1);
        BinaryPrimitives.WriteUInt32LittleEndian(result[4..], b1);
        BinaryPrimitives.WriteUInt32LittleEndian(result[8..], c1);
        BinaryPrimitives.WriteUInt32LittleEndian(result[12..], d1);
    }
}
