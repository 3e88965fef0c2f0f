/*
 * Handles access_token_expired web socket messages by asking the token service to refresh the
 * current token if needed. The payload is unused.
 */
using TordaRen.Core.Interfaces.Token;
using TordaRen.Infrastructure.WebSockets.Abstract;

namespace TordaRen.Infrastructure.WebSockets.Handlers;

internal sealed class TokenExpiredMessageHandler(ITokenService tokenService) : IWebSocketMessageHandler
{
    public string Type => "access_token_expired";

    public async Task Handle(string payload)
    {
        await tokenService.RefreshCurrentTokenIfNecessaryAsync();
    }
}
