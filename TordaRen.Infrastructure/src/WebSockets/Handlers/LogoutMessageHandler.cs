/*
 * Handles logout web socket messages by logging the user out. The payload is not read.
 */
using TordaRen.Core.Interfaces.Authentication;
using TordaRen.Infrastructure.WebSockets.Abstract;

namespace TordaRen.Infrastructure.WebSockets.Handlers;

internal sealed class LogoutMessageHandler(IUserAuthenticator userAuthenticator) : IWebSocketMessageHandler
{
    public string Type => "logout";

    public async Task Handle(string payload)
    {
        await userAuthenticator.LogOutAsync();
    }
}
