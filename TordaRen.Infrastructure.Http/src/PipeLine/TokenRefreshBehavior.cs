using TordaRen.Core.Interfaces.Token;
using TordaRen.Infrastructure.Http.Extensions;
using TordaRen.Infrastructure.Http.Models.Request;
using TordaRen.Infrastructure.Http.Models.Response;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Http.PipeLine;

/// <summary>
/// Processor that handles automatic token refresh when authentication fails (401 Unauthorized);
/// contact the token service to refresh an API access token and retry the request
/// </summary>
internal sealed class TokenRefreshBehavior : BaseHttpHandler
{
    readonly ITokenService _tokenService;
    readonly ILogger<TokenRefreshBehavior> _logger;

    public TokenRefreshBehavior(ITokenService tokenService, ILogger<TokenRefreshBehavior> logger)
    {
        _tokenService = tokenService;
        _logger = logger;
    }

    public override async Task<HttpPipelineResponse> Handle(HttpRequestCommand request, CancellationToken ct)
    {
        var response = await Next(request, ct).ConfigureAwait(false);

        // At most one refresh and one repeat per call; a second 401 is returned as is.
        if (request.Config.RequiresAuthorization && response.IsUnauthorized())
        {
            _logger.LogWarning("Authorized request returned unauthorized error, triggering refresh");

            await _tokenService.RefreshCurrentTokenIfNecessaryAsync(ct).ConfigureAwait(false);

            _logger.LogInformation("Retrying request after refresh");

            // Retry the request with the refreshed token
            response = await Next(request, ct).ConfigureAwait(false);
        }

        return response;
    }
}
