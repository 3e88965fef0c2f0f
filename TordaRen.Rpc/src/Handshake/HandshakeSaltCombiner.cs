/*
 * Builds the combined handshake salt, with the client bytes first.
 */
namespace TordaRen.Rpc.Handshake;

/// <summary>Concatenates the client salt followed by the server salt.</summary>
internal static class HandshakeSaltCombiner
{
    public static byte[] Combine(byte[] clientSalt, byte[] serverSalt)
    {
        // The length is the sum of both inputs, so two 16-byte salts give 32 bytes, with the
        // server bytes starting at offset 16.
        var combined = new byte[clientSalt.Length + serverSalt.Length];
        Buffer.BlockCopy(clientSalt, 0, combined, 0, clientSalt.Length);
        Buffer.BlockCopy(serverSalt, 0, combined, clientSalt.Length, serverSalt.Length);
        return combined;
    }
}
