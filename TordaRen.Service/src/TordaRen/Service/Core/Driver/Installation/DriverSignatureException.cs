using System;

namespace TordaRen.Service.Core.Driver.Installation;

/// <summary>Kernel driver signature rejected (Win32 577). Fix requires a reboot; retries are pointless.</summary>
public sealed class DriverSignatureException : Exception
{
    /// <summary>
    /// The message carries the remedy hint that the monitor logs.
    /// </summary>
    public DriverSignatureException(string message) : base(message)
    {
    }
}
