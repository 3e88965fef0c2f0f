namespace TordaRen.IpSec;

/// <summary>
/// How long to wait for an IKE response before sending the request again (RFC 7296 §2.1): the wait doubles
/// with each retransmission, from 1 s up to 16 s.
/// </summary>
public static class IkeRetransmit
{
    private static readonly TimeSpan Initial = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan Max = TimeSpan.FromSeconds(16);

    public static TimeSpan GetTimeout(int attempt)
    {
        var timeout = Initial * Math.Pow(2, Math.Clamp(attempt, 0, 8));
        return timeout > Max ? Max : timeout;
    }
}
