/*
 * Parameterless exception with a fixed message for an unavailable VPN service.
 */
namespace TordaRen.Contract.Exceptions;

public sealed class VpnServiceUnavailableException()
    : InvalidOperationException("VPN service is not available");
