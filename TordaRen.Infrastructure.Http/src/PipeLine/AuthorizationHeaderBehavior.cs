/*
 * Adds a bearer Authorization header before passing the request on, but only when the request
 * config requires authorization; other requests go down the chain unchanged.
 */
using System.Threading;
using System.Threading.Tasks;

using TordaRen.Core.Interfaces.Authentication;
using TordaRen.Infrastructure.Http.Models.Request;
using TordaRen.Infrastructure.Http.Models.Response;

namespace TordaRen.Infrastructure.Http.PipeLine;

internal sealed class AuthorizationHeaderBehavior : BaseHttpHandler
{
    private readonly IUserAuthInfoStorage _userAuthInfoStorage;

    public AuthorizationHeaderBehavior(IUserAuthInfoStorage userAuthInfoStorage)
    {
        _userAuthInfoStorage = userAuthInfoStorage;
    }

    public override async Task<HttpPipelineResponse> Handle(HttpRequestCommand request, CancellationToken ct)
    {
        if (request.Config.RequiresAuthorization)
        {
            var token = _userAuthInfoStorage.GetAuthToken();
            // With no stored token the null-conditional yields null, and the header becomes
            // "Bearer " with nothing after it.
            request.Data.Headers["Authorization"] = "Bearer " + token?.AccessToken;
        }

        return await Next(request, ct).ConfigureAwait(false);
    }
}
