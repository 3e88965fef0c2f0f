namespace TordaRen.IpSec.Ike.Session;

/// <summary>
/// What a decrypted INFORMATIONAL request carries; <see cref="DeletedChildSaSpi"/> is the server's inbound SPI
/// of a deleted CHILD_SA.
/// </summary>
public sealed record InformationalContent(InformationalKind Kind, byte[]? DeletedChildSaSpi = null);
