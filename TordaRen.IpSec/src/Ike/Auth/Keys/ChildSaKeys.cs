namespace TordaRen.IpSec.Ike.Auth.Keys;

// Child SA keys; each subclass carries the key material of its own cipher suite.
// Every slot is `required init;` so every construction must supply a complete set.

public abstract class ChildSaKeys
{
    /// <summary>
    /// Locally chosen SPI; the peer puts it on inbound ESP packets.
    /// </summary>
    public required byte[] LocalSpi { get; init; }
    public required byte[] RemoteSpi { get; init; }
    public required byte[] EncKeyOut { get; init; }
    public required byte[] EncKeyIn { get; init; }
}

// AES-GCM child SA keys (encryption key + salt per direction).
public sealed class GcmChildSaKeys : ChildSaKeys
{
    /// <summary>
    /// GCM keys carry a per-direction salt in place of an integrity key.
    /// </summary>
    public required byte[] SaltOut { get; init; }
    public required byte[] SaltIn { get; init; }
}

// AES-CBC + HMAC child SA keys (encryption key + integrity key per direction).
public sealed class CbcChildSaKeys : ChildSaKeys
{
    public required byte[] IntegKeyOut { get; init; }
    public required byte[] IntegKeyIn { get; init; }
}
