namespace TordaRen.Rpc.Contract.Encryption;

/// <summary>
/// Signer certificate hashes of the executables this process trusts.
/// </summary>
public interface ICertificateHashStorage
{
    HashSet<byte[]> Hashes { get; }
    void Add(byte[] certificateHash);
    bool Contains(byte[] otherCertHash);
}
