/*
 * The shape a JSON body is read into; only Data is unwrapped for callers.
 */
namespace TordaRen.Infrastructure.Http.Models.Response;

internal sealed class Response<T>
{
    public required T Data { get; init; }

    public string? Message { get; init; }
}
