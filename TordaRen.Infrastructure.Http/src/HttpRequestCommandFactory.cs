using TordaRen.Infrastructure.Http.Models.Request;
using TordaRen.Infrastructure.Http.Resiliency;

namespace TordaRen.Infrastructure.Http;

/// <summary>
/// Creates request commands with the default timeout policy; authorized ones get the bearer token
/// in the pipeline.
/// </summary>
internal static class HttpRequestCommandFactory
{
    public static HttpRequestCommand<T> CreateAuthorized<T>(string path, HttpMethod method)
        => new(Data(path, method), Config(requiresAuthorization: true));

    public static VoidHttpRequestCommand CreateAuthorized(string path, HttpMethod method)
        => new(Data(path, method), Config(requiresAuthorization: true));

    public static HttpRequestCommand<T> CreateUnauthorized<T>(string path, HttpMethod method)
        => new(Data(path, method), Config(requiresAuthorization: false));

    public static VoidHttpRequestCommand CreateUnauthorized(string path, HttpMethod method)
        => new(Data(path, method), Config(requiresAuthorization: false));

    private static HttpRequestData Data(string path, HttpMethod method)
        => new() { ResourcePath = path, Method = method };

    private static HttpRequestConfig Config(bool requiresAuthorization)
        => new() { RequiresAuthorization = requiresAuthorization, TimeoutPolicy = TimeoutPolicy.Default };
}
