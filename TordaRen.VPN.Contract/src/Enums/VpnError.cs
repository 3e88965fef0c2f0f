/*
 * Error kinds reported for VPN connections; None means no error occurred.
 */
namespace TordaRen.VPN.Contract.Enums
{
    public enum VpnError
    {
        None,
        Unknown,
        ConnectionCancelled,
        CredentialsAreUnacceptable,
        ConnectionTimeout
    }
}
