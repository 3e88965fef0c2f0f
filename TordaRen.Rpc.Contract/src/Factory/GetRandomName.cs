/*
 * Each call returns a new name: a fixed prefix plus 32 cryptographic random bytes as 64 lowercase
 * hex characters.
 */
using System.Security.Cryptography;

namespace TordaRen.Rpc.Contract.Factory;

internal class GetRandomName : IGetName
{
    public string GetNextName()
    {
        Span<byte> randomBytes = stackalloc byte[16*2];
        RandomNumberGenerator.Fill(randomBytes);

        return $"TordaRenVPN\\v1\\{Convert.ToHexStringLower(randomBytes)}";
    }
}
