using TordaRen.Infrastructure.Http.Resiliency;

namespace TordaRen.Infrastructure.Http.Models.Request;

internal sealed class HttpRequestConfig
{
    /// <summary>
    /// Optional vpn phase name for tagged request logging.
    /// </summary>
    public string? Phase { get; set; }

    /// <summary>
    /// Optional debug event name emitted with the phase tag.
    /// </summary>
    public string? Event { get; set; }

    /// <summary>
    /// Requires token in the request headers to be valid.
    /// </summary>
    public required bool RequiresAuthorization { get; init; }

    /// <summary>
    /// Specifies timeout policy for the request
    /// </summary>
    public required TimeoutPolicy TimeoutPolicy { get; set; }

    /// <summary>
    /// Optional anycast route for server calls.
    /// </summary>
    public bool Anycast { get; set; }

    /// <summary>
    /// Optional configured API bases for server calls.
    /// </summary>
    public IReadOnlyList<string> ServerApiGateways { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Indicates whether the response can be cached.
    /// </summary>
    public bool Cacheable { get; set; }
}
