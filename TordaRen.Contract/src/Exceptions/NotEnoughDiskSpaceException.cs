namespace TordaRen.Contract.Exceptions;

/// <summary>
/// Thrown when there is not enough free disk space to download the update.
/// </summary>
public sealed class NotEnoughDiskSpaceException : Exception
{
    /// <summary>
    /// Parameterless only; the message is fixed so callers can show it directly.
    /// </summary>
    public NotEnoughDiskSpaceException()
        : base("Not enough free disk space to download the update")
    {
    }
}
