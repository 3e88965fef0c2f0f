using TordaRen.Rpc.Contract.Extensions;
using TordaRen.Rpc.Contract.Pipes;

namespace TordaRen.Rpc.Contract.Common;

/// <summary>
/// The answer to an <see cref="IpcRequest"/>. Nop means the server had no handler for it; an error carries the
/// server's exception so the client can rethrow it.
/// </summary>
public sealed record IpcResponse(string Status, string? Body, IpcErrorInfo? ErrorInfo)
{
    private const string NopStatus = "nop";
    private const string OkStatus = "ok";
    private const string ErrorStatus = "error";

    public static IpcResponse Nop { get; } = new(NopStatus, null, null);

    public static IpcResponse Ok() => new(OkStatus, null, null);

    public static IpcResponse Ok(string body) => new(OkStatus, body, null);

    public static IpcResponse ServerError(string message) =>
        new(ErrorStatus, null, new IpcErrorInfo(message, Environment.StackTrace,
            new Dictionary<string, string> { { "OriginalExceptionType", nameof(Exception) } }));

    public static IpcResponse ServerError(Exception exception) =>
        new(ErrorStatus, null, new IpcErrorInfo(exception.Message, exception.StackTrace ?? string.Empty, exception.GetInfo()));

    /// <summary>
    /// The server's error as an exception, or the body parsed by <paramref name="parse"/>.
    /// </summary>
    public Result<T, Exception> AsResult<T>(Func<string, T> parse)
    {
        if (ErrorInfo is { } error)
            return error.IntoException();

        try
        {
            return Result<T, Exception>.FromValue(parse(Body ?? string.Empty));
        }
        catch (Exception e)
        {
            return e;
        }
    }
}

/// <summary>
/// A server-side failure as it crosses the pipe.
/// </summary>
public readonly record struct IpcErrorInfo(string Message, string StackTrace, Dictionary<string, string> Info)
{
    public PipeException IntoException() => new PipeServerException(Message, StackTrace, Info);
}
