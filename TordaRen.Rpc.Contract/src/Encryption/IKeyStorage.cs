using System.Security.Principal;

namespace TordaRen.Rpc.Contract.Encryption;

/// <summary>
/// The local key pair, the shared keys agreed with trusted peer processes (by process id), and the
/// peers refused for a while.
/// </summary>
public interface IKeyStorage
{
    ProcessLogInfo LocalProcessInfo { get; }
    HashSet<byte[]> TrustedCertHashes { get; }
    byte[] GetLocalPublicKey();
    bool TryUntrustOrContinue(int foreignProcessId);
    bool TryTrust(int foreignProcessId, SecurityIdentifier? foreignOwnerGroup, byte[] foreignPublicKey, byte[] salt);
    ProcessLogInfo? TryGetLogInfo(int foreignProcessId);
    T WithSharedKey<T>(int foreignProcessId, Func<SecureByteArray, T> useKey);
    bool IsTrusted(int foreignProcessId);
    bool IsUntrusted(int foreignProcessId);
}
