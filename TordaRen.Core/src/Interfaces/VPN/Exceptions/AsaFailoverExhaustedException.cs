/*
 * Sealed exception whose optional message and inner exception go straight to Exception.
 */
using System;

namespace TordaRen.Core.Interfaces.VPN.Exceptions;

public sealed class AsaFailoverExhaustedException(string? message = null, Exception? innerException = null)
    : Exception(message, innerException);
