using TordaRen.Rpc.Contract.Pipes;

namespace TordaRen.Rpc.Contract.Exceptions;

/// <summary>
///     Indicates an error in processing the request by the other side of the pipe. E.g. read or write errors at the other
///     side.
/// </summary>
#pragma warning disable CS0618 // Type or member is obsolete
public sealed class PipeResponseException
    #pragma warning restore CS0618 // Type or member is obsolete
    : PipeException
{
    /// <summary>
    ///     Creates the exception with the given message.
    /// </summary>
    /// <param name="message">The error message.</param>
    public PipeResponseException(string message)
        : base(message,
            exception: null,
            info: new Dictionary<string, string> { { "OriginalExceptionType", nameof(PipeResponseException) } })
    {
    }
}
