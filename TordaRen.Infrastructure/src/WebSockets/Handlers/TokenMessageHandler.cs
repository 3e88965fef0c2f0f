/*
 * Handles token web socket messages in the same way, with a conditional token refresh that ignores
 * the payload.
 */
using TordaRen.Core.Interfaces.Token;
using TordaRen.Infrastructure.WebSockets.Abstract;

namespace TordaRen.Infrastructure.WebSockets.Handlers;

internal sealed class TokenMessageHandler(ITokenService tokenService) : IWebSocketMessageHandler
{
    public string Type => "token";

    public async Task Handle(string payload)
    {
        await tokenService.RefreshCurrentTokenIfNecessaryAsync();
    }
}
