/*
 * Chooses the base URI for each request and retries across gateways before passing the request to
 * the next handler. Anycast requests get the data center's anycast URI and a single pass down the
 * chain. Other requests try the gateways listed in their config, filtered to those the data center
 * service knows. If none survive the filter, they fall back to the service's current global
 * gateway and its gateway list. Each attempt rewrites BaseUri in place and calls Next. Only
 * exceptions accepted by TimeoutRetryPolicy.CanReach move on to another gateway; any other
 * exception ends the request.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using TordaRen.Infrastructure.Http.DataCenter;
using TordaRen.Infrastructure.Http.Exceptions;
using TordaRen.Infrastructure.Http.Models.Request;
using TordaRen.Infrastructure.Http.Models.Response;

using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Http.PipeLine;

internal sealed class ApiGatewaySetterBehavior : BaseHttpHandler
{
    private readonly IDataCenterService _dataCenterService;
    private readonly ILogger<ApiGatewaySetterBehavior> _logger;

    public ApiGatewaySetterBehavior(IDataCenterService dataCenterService, ILogger<ApiGatewaySetterBehavior> logger)
    {
        _dataCenterService = dataCenterService;
        _logger = logger;
    }

    public override Task<HttpPipelineResponse> Handle(HttpRequestCommand request, CancellationToken ct)
    {
        if (request.Config.Anycast)
        {
            return SendViaAnycast(request, ct);
        }

        var serverGateways = ResolveServerGateways(request);

        if (serverGateways.Length == 0)
        {
            return SendViaGlobalGateways(request, ct);
        }

        return SendViaServerGateways(request, serverGateways, ct);
    }

    private Task<HttpPipelineResponse> SendViaAnycast(HttpRequestCommand request, CancellationToken ct)
    {
        request.Data.BaseUri = _dataCenterService.AnycastBaseUri;
        return Next(request, ct);
    }

    /// <summary>
    /// Keeps the configured order and any duplicates, and drops names missing from AllGateways;
    /// e.g. config ["a","x"] with AllGateways ["a","b"] gives ["a"].
    /// </summary>
    private string[] ResolveServerGateways(HttpRequestCommand request)
        => request.Config.ServerApiGateways
            .Where(sg => _dataCenterService.AllGateways.Contains(sg))
            .ToArray();

    private async Task<HttpPipelineResponse> SendViaServerGateways(
        HttpRequestCommand request,
        string[] serverGateways,
        CancellationToken ct)
    {
        Exception? lastFailure = null;

        foreach (var gateway in serverGateways)
        {
            var attempt = await TrySend(request, gateway, ct).ConfigureAwait(false);
            if (attempt.Succeeded)
            {
                return attempt.Response;
            }

            lastFailure = attempt.Failure;
        }

        // Reached only after every gateway failed; since Handle routes only non-empty arrays here,
        // lastFailure holds the last caught exception.
        _logger.LogCritical("Request failed: all server-specific gateways exhausted");
        throw new ServerGatewaysExhaustedException(lastFailure);
    }

    private async Task<HttpPipelineResponse> SendViaGlobalGateways(HttpRequestCommand request, CancellationToken ct)
    {
        // The loop retries with CurrentGateway while MoveToNextGateway returns false and stops
        // once it returns true. Failures caught here are not kept, so the thrown exception has no
        // inner cause.
        do
        {
            var attempt = await TrySend(request, _dataCenterService.CurrentGateway, ct).ConfigureAwait(false);
            if (attempt.Succeeded)
            {
                return attempt.Response;
            }
        }
        while (!_dataCenterService.MoveToNextGateway());

        _logger.LogCritical("Request failed: all global gateways exhausted");
        throw new InvalidOperationException("Out of global gateways");
    }

    private async Task<GatewayAttempt> TrySend(HttpRequestCommand request, string gateway, CancellationToken ct)
    {
        // Mutates the shared request, so after the loop BaseUri still points at the last gateway
        // tried; the gateway name is substituted into Constants.BaseUrlFormat.
        request.Data.BaseUri = new Uri(Constants.BaseUrlFormat.Replace(Constants.GatewayPlaceholder, gateway));

        try
        {
            return GatewayAttempt.Answered(await Next(request, ct).ConfigureAwait(false));
        }
        catch (Exception ex) when (TimeoutRetryPolicy.CanReach(ex))
        {
            return GatewayAttempt.Failed(ex);
        }
    }

    /// <summary>
    /// Outcome of one gateway try: the response when answered, otherwise the caught exception.
    /// Succeeded is true exactly when Response is non-null, and the attributes let callers read
    /// Response or Failure without null checks.
    /// </summary>
    private sealed class GatewayAttempt
    {
        private readonly bool _succeeded;

        private GatewayAttempt(HttpPipelineResponse? response, Exception? failure)
        {
            Response = response;
            Failure = failure;
            _succeeded = response != null;
        }

        [System.Diagnostics.CodeAnalysis.MemberNotNullWhen(true, nameof(Response))]
        [System.Diagnostics.CodeAnalysis.MemberNotNullWhen(false, nameof(Failure))]
        public bool Succeeded { [System.Diagnostics.CodeAnalysis.MemberNotNullWhen(true, nameof(Response))]
            [System.Diagnostics.CodeAnalysis.MemberNotNullWhen(false, nameof(Failure))] get => _succeeded; }

        public HttpPipelineResponse? Response { get; }

        public Exception? Failure { get; }

        public static GatewayAttempt Answered(HttpPipelineResponse response) => new(response, null);
        public static GatewayAttempt Failed(Exception failure) => new(null, failure);
    }
}
