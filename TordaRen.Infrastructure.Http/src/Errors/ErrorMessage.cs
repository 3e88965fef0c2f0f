/*
 * Error body whose code and text must both be set at creation.
 */
namespace TordaRen.Infrastructure.Http.Errors;

public sealed class ErrorMessage
{
    public required string Code { get; init; }
    public required string Message { get; init; }
}
