/*
 * Two exceptions pass an optional message and inner exception up to Exception, with the
 * no-internet one deriving from the general connect fault.
 */
using System;

namespace TordaRen.Core.Interfaces.VPN.Exceptions;

public class VpnConnectFaultException : Exception
{
    public VpnConnectFaultException(string? message = null, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Any handler that catches VpnConnectFaultException also catches this.
/// </summary>
public sealed class VpnNoInternetException : VpnConnectFaultException
{
    public VpnNoInternetException(string? message = null, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
