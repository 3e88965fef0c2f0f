/*
 * Handles subscription_expired web socket messages by updating the user state with forceRefresh
 * set, then logging the notice. The payload is not read.
 */
using TordaRen.Core.Interfaces.State;
using TordaRen.Infrastructure.WebSockets.Abstract;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.WebSockets.Handlers;

internal sealed class SubscriptionExpiredMessageHandler(IUserStateService userStateService, ILogger<SubscriptionExpiredMessageHandler> logger) : IWebSocketMessageHandler
{
    public string Type => "subscription_expired";

    public async Task Handle(string payload)
    {
        await userStateService.UpdateStateAsync(forceRefresh: true);
        logger.LogInformation("Got subscription expired notification from web socket");
    }
}
