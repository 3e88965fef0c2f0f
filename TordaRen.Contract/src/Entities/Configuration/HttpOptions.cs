/*
 * Holds four required address strings; they are init-only, so they stay fixed once the object is
 * built.
 */
namespace TordaRen.Contract.Entities.Configuration;

public sealed class HttpOptions
{
    public required string MainApiBaseAddress { get; init; }
    public required string WebSocketBaseAddress { get; init; }
    public required string LoginUrlFormat { get; init; }
    public required string RegisterUrlFormat { get; init; }
}
