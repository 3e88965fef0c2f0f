/*
 * Closed error hierarchy; only ConnectionFailed carries detail text, and NoInternet has none.
 */
namespace TordaRen.Contract.Entities.Connection;

public abstract record VpnConnectionError
{
    private protected VpnConnectionError() { }

    public sealed record NoInternet : VpnConnectionError;

    public sealed record ConnectionFailed(string Detail) : VpnConnectionError;
}
