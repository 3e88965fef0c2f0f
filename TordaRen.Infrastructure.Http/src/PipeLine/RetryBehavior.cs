/*
 * Retries the later handlers through one static Polly pipeline. It retries on 408 or 429 results
 * and on HttpRequestException, TimeoutException or IOException, with delays from NetworkUtils by
 * attempt number. When the network status service reports no internet access, the request is sent
 * once with no retries. The per-call logger and base URI reach the shared pipeline through a
 * pooled ResilienceContext, which OnRetry reads.
 */
using TordaRen.Common.Network;
using TordaRen.Core.Interfaces.Connections;
using TordaRen.Infrastructure.Http.Models.Request;
using TordaRen.Infrastructure.Http.Models.Response;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;

namespace TordaRen.Infrastructure.Http.PipeLine;

/// <summary>
/// Processor that implements an automatic retry logic for HTTP operations
/// using the Polly resilience library with exponential backoff
/// </summary>
internal sealed class RetryBehavior : BaseHttpHandler
{
    /// <summary>
    /// These keys let the static OnRetry callback read per-call values, since the shared pipeline
    /// cannot capture instance fields.
    /// </summary>
    static readonly ResiliencePropertyKey<ILogger> LoggerKey = new("LoggerKey");
    static readonly ResiliencePropertyKey<Uri> UriKey = new("UriKey");
    /// <summary>
    /// Counts retries after the first try, so one request can reach the next handler up to four
    /// times.
    /// </summary>
    const int MaxRetryAttempts = 3;

    /// <summary>
    /// Built once and shared by all instances and calls. A 408 or 429 is retried without being an
    /// exception, and after the last attempt that response is returned as is.
    /// </summary>
    static readonly ResiliencePipeline<HttpPipelineResponse> Pipeline = new ResiliencePipelineBuilder<HttpPipelineResponse>()
        .AddRetry(new RetryStrategyOptions<HttpPipelineResponse>
        {
            MaxRetryAttempts = MaxRetryAttempts,
            ShouldHandle = new PredicateBuilder<HttpPipelineResponse>()
                .HandleResult(r => r.StatusCode is System.Net.HttpStatusCode.RequestTimeout
                    or System.Net.HttpStatusCode.TooManyRequests)
                .Handle<HttpRequestException>()
                .Handle<TimeoutException>()
                .Handle<IOException>(),
            DelayGenerator = args => new(NetworkUtils.CalculateRetryDelay(args.AttemptNumber)),
            OnRetry = OnRetry
        }).Build();

    readonly INetworkConnectionStatusService _networkStatus;
    readonly ILogger<RetryBehavior> _logger;

    public RetryBehavior(INetworkConnectionStatusService networkStatus, ILogger<RetryBehavior> logger)
    {
        _networkStatus = networkStatus;
        _logger = logger;
    }

    public override async Task<HttpPipelineResponse> Handle(HttpRequestCommand request, CancellationToken ct)
    {
        // Without internet access, bypass the retry mechanism and deliver the first HTTP response.
        if (!await _networkStatus.ValidateHasInternetAccess(ct).ConfigureAwait(false))
            return await Next(request, ct).ConfigureAwait(false);

        // The context is rented from the shared pool and must go back in the finally block, which
        // runs even when the pipeline throws.
        var context = ResilienceContextPool.Shared.Get(ct);
        context.Properties.Set(LoggerKey, _logger);
        context.Properties.Set(UriKey, request.Data.BaseUri);
        try
        {
            // The static lambda gets the handler and command through the state tuple instead of a
            // closure. It passes the context's token on to Next.
            return await Pipeline.ExecuteAsync(
                static async (context, state) => await state.self.Next(state.request, context.CancellationToken),
                context,
                (self: this, request: request)
            ).ConfigureAwait(false);
        }
        finally
        {
            ResilienceContextPool.Shared.Return(context);
        }
    }

    static ValueTask OnRetry(OnRetryArguments<HttpPipelineResponse> args)
    {
        // A retried 408 or 429 has no exception, so its reason is logged as Unknown error.
        var reason = args.Outcome.Exception?.Message ?? "Unknown error";
        var logger = args.Context.Properties.GetValue(LoggerKey, null!);
        var uri = args.Context.Properties.GetValue(UriKey, null!);
        logger.LogWarning("Retry {Attempt} for {Uri}. Reason: {Reason}", args.AttemptNumber, uri, reason);
        return ValueTask.CompletedTask;
    }
}
