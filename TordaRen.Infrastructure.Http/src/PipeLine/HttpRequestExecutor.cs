/*
 * Makes the network call and ends the chain, since it never calls Next. It builds an
 * HttpRequestMessage from the command, sends it with a client from the VPN-aware factory, and
 * wraps the reply in an HttpPipelineResponse. Only headers are awaited, so the body stays open for
 * a later handler to read and dispose. A cancellation not caused by the caller's token is reported
 * as a TimeoutException for the per-request limit.
 */
using System.Diagnostics;
using TordaRen.Infrastructure.Http.Connections;
using TordaRen.Infrastructure.Http.Exceptions;
using TordaRen.Infrastructure.Http.Extensions;
using TordaRen.Infrastructure.Http.Models.Request;
using TordaRen.Infrastructure.Http.Models.Response;
using TordaRen.Infrastructure.Http.Url;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Http.PipeLine;

/// <summary>
/// Processor that asynchronously executes HTTP request.
/// </summary>
internal sealed class HttpRequestExecutor : BaseHttpHandler
{
    readonly IVpnAwareHttpClientFactory _httpClientFactory;
    readonly IUriBuilder _uriBuilder;
    readonly ILogger<HttpRequestExecutor> _logger;

    public HttpRequestExecutor(
        IVpnAwareHttpClientFactory httpClientFactory,
        IUriBuilder uriBuilder,
        ILogger<HttpRequestExecutor> logger)
    {
        _httpClientFactory = httpClientFactory;
        _uriBuilder = uriBuilder;
        _logger = logger;
    }

    /// <summary>
    /// Sends the request.
    /// </summary>
    public override async Task<HttpPipelineResponse> Handle(HttpRequestCommand request, CancellationToken ct)
    {
        // The request message is disposed when Handle returns. The response is not disposed,
        // because it is handed back inside the pipeline response.
        using var httpRequest = CreateHttpRequestMessage(request);
        var url = httpRequest.RequestUri;

        var client = _httpClientFactory.CreateClient();

        var localTimeout = request.Config.TimeoutPolicy.PerRequestTimeout;
        // The per-request limit is set on the client itself, so HttpClient cancels the send when
        // it elapses, separately from TotalTimeout.
        client.Timeout = localTimeout;

        var start = Stopwatch.GetTimestamp();

        try
        {
            var method = httpRequest.Method;
            _logger.LogInformation("Executing {Method} {Uri}", method, url);
            // ResponseHeadersRead completes once headers arrive and leaves the content stream
            // unread.
            var response = await client.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            _logger.LogInformation("Finished {Method} {Uri}, status: {Code} in {TotalMilliseconds}ms",
                method, url, (int)response.StatusCode,
                Stopwatch.GetElapsedTime(start).TotalMilliseconds);

            return new(response);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // Reached only when the caller's token was not cancelled, which means the client's own
            // Timeout fired. A caller cancellation falls to the general catch and is rethrown as
            // is, with elapsed time logged.
            _logger.LogWarning(ex, "Request to {Uri} failed due to local timeout of {Timeout}", url, localTimeout);

            throw new TimeoutException($"Request to '{url}' failed due to local timeout", ex);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Request to {Uri} failed due to an exception after {TotalMilliseconds}ms", url,
                Stopwatch.GetElapsedTime(start).TotalMilliseconds);

            throw;
        }
    }

    /// <summary>
    /// Creates <see cref="HttpRequestMessage"/> from <see cref="HttpRequestData"/>.
    /// </summary>
    /// <param name="request">An instance to extract data from.</param>
    /// <returns>A new <see cref="HttpRequestMessage"/> instance.</returns>
    HttpRequestMessage CreateHttpRequestMessage(HttpRequestCommand request)
    {
        // The URI comes from the builder given the whole command; a null body leaves Content null.
        var httpRequest = new HttpRequestMessage
        {
            RequestUri = _uriBuilder.Build(request),
            Method = request.Data.Method,
            Content = request.Data.Body?.ToHttpContent()
        };

        // Headers are added without validation. A name the request header collection refuses, such
        // as a content header, makes TryAddWithoutValidation return false and is silently dropped.
        foreach (var (name, value) in request.Data.Headers)
            httpRequest.Headers.TryAddWithoutValidation(name, value);

        return httpRequest;
    }
}
