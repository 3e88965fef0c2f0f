using TordaRen.Contract.Entities.Authentication;
using TordaRen.Contract.Request.Authentication;

namespace TordaRen.Infrastructure.Http.Authorization.Refresh;

public interface IWebTokenRefresher
{
    Task<TokenRefreshResult> RefreshToken(RefreshTokenRequest request, CancellationToken cancellationToken = default);
}
