/*
 * Sealed exception; both constructor arguments default to null and pass to Exception.
 */
using System;

namespace TordaRen.Core.Interfaces.VPN.Exceptions;

public sealed class RetryServerGatewayException(string? message = null, Exception? innerException = null)
    : Exception(message, innerException);
