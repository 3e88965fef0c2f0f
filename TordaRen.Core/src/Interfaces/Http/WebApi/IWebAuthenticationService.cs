/*
 * Declares cancellable web API calls that turn an authentication request into auth info and that
 * log the user out.
 */
using TordaRen.Contract.Entities.Authentication;
using TordaRen.Contract.Request.Authentication;

namespace TordaRen.Core.Interfaces.Http.WebApi;

public interface IWebAuthenticationService
{
    Task<AuthInfo> GetAuthInfoAsync(AuthInfoRequest request, CancellationToken cancellationToken = default);
    Task LogOutAsync(CancellationToken cancellationToken = default);
}
