/*
 * Wraps the authentication endpoints as typed calls that build request commands and pass them to
 * the shared request processor.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TordaRen.Contract.Entities.Authentication;
using TordaRen.Contract.Request.Authentication;
using TordaRen.Core.Interfaces.Http.WebApi;
using TordaRen.Infrastructure.Http.Extensions;
using TordaRen.Infrastructure.Http.PipeLine;

namespace TordaRen.Infrastructure.Http.WebServices;

internal class WebAuthenticationService(IHttpRequestProcessor processor) : IWebAuthenticationService
{
    /// <summary>
    /// The token request goes out unauthorized, with the request serialized as a JSON body and the
    /// reply read as AuthInfo.
    /// </summary>
    public async Task<AuthInfo> GetAuthInfoAsync(AuthInfoRequest request, CancellationToken cancellationToken = default) =>
        await processor.Execute<AuthInfo>(HttpRequestCommandFactory
            .CreateUnauthorized<AuthInfo>("/token", HttpMethod.Post)
            .WithJsonBody(request), cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Logout uses the authorized command and sends no body.
    /// </summary>
    public async Task LogOutAsync(CancellationToken cancellationToken = default)
    {
        await processor.Execute(HttpRequestCommandFactory
            .CreateAuthorized("/logout", HttpMethod.Post), cancellationToken).ConfigureAwait(false);
    }
}
