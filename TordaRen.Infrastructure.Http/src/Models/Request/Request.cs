using TordaRen.Infrastructure.Http.Resiliency;

namespace TordaRen.Infrastructure.Http.Models.Request;

/// <summary>
/// Base HTTP request command carrying the request data and its configuration.
/// </summary>
internal abstract class HttpRequestCommand
{
    /// <summary>
    /// Gets the expected response type for deserialization.
    /// </summary>
    internal abstract Type? ResponseType { get; }

    protected HttpRequestCommand(Models.Request.HttpRequestData data, Models.Request.HttpRequestConfig config)
    {
        Data = data;
        Config = config;
    }

    /// <summary>
    /// Gets the HTTP request data.
    /// </summary>
    internal Models.Request.HttpRequestData Data { get; }

    /// <summary>
    /// Gets the configuration for this request.
    /// </summary>
    internal Models.Request.HttpRequestConfig Config { get; }
}

/// <summary>
/// Typed HTTP request command.
/// </summary>
/// <typeparam name="TResponse">
/// Expected response type for deserialization.
/// </typeparam>
internal sealed class HttpRequestCommand<TResponse> : HttpRequestCommand
{
    public HttpRequestCommand(Models.Request.HttpRequestData data, Models.Request.HttpRequestConfig config)
        : base(data, config)
    { }

    /// <summary>
    /// Typed commands always report a type, so they take part in deserialization and caching.
    /// </summary>
    internal override Type ResponseType => typeof(TResponse);
}

internal sealed class VoidHttpRequestCommand : HttpRequestCommand
{
    public VoidHttpRequestCommand(Models.Request.HttpRequestData data, Models.Request.HttpRequestConfig config)
        : base(data, config)
    { }

    /// <summary>
    /// Null response type skips both deserialization and caching.
    /// </summary>
    internal override Type? ResponseType => null;
}
