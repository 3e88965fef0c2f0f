using System.Net;
using Microsoft.Extensions.Logging;
using TordaRen.Contract.Entities.Authentication;
using TordaRen.Contract.Enums;
using TordaRen.Contract.Extensions;
using TordaRen.Contract.Request.Authentication;
using TordaRen.Infrastructure.Http.Exceptions;
using TordaRen.Infrastructure.Http.Extensions;

namespace TordaRen.Infrastructure.Http.Authorization.Refresh;

/// <summary>
/// Exchanges the refresh token for a new token pair. A refresh token the backend rejects (401 or
/// 403) reads Expired, so the user must sign in again; any other failure reads Error and keeps the
/// stored token.
/// </summary>
internal sealed class WebTokenRefresher(IHttpRequestProcessor processor, ILogger<WebTokenRefresher> logger) : IWebTokenRefresher
{
    public async Task<TokenRefreshResult> RefreshToken(RefreshTokenRequest request, CancellationToken cancellationToken = default)
    {
        var command = HttpRequestCommandFactory
            .CreateUnauthorized<AuthInfo>("/token/refresh", HttpMethod.Post)
            .WithJsonBody(request);
        try
        {
            var authInfo = await processor.Execute(command, cancellationToken).ConfigureAwait(false);
            var (token, _) = authInfo.FromAuthInfo();
            return new TokenRefreshResult(token, TokenRefreshStatus.Ok, token.AccessToken.GetTimeToRefresh());
        }
        catch (HttpErrorResponseException e) when (e.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            logger.LogWarning("Refresh token was rejected: {Code}", e.Error.Code);
            return new TokenRefreshResult(null!, TokenRefreshStatus.Expired, default);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            logger.LogError(e, "Token refresh failed");
            return new TokenRefreshResult(null!, TokenRefreshStatus.Error, default);
        }
    }
}
