/*
 * Handles subscription_payment web socket messages. The payload must be non-empty JSON; the user
 * state is then updated with forceRefresh, and the connection limit and end date from the payload
 * are only logged.
 */
using TordaRen.Contract.WebSocket.Responses;
using TordaRen.Core.Interfaces.State;
using TordaRen.Infrastructure.WebSockets.Abstract;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace TordaRen.Infrastructure.WebSockets.Handlers;

internal sealed class SubscriptionPaymentMessageHandler(IUserStateService userStateService, ILogger<SubscriptionPaymentMessageHandler> logger) : IWebSocketMessageHandler
{
    public string Type => "subscription_payment";

    public async Task Handle(string payload)
    {
        if(string.IsNullOrEmpty(payload))
        {
            throw new ArgumentException("This handler requires non-empty payload", nameof(payload));
        }

        // Deserializing before the refresh means bad JSON throws without the state being
        // refreshed.
        SubscriptionPayloadResponse data = JsonSerializer.Deserialize<SubscriptionPayloadResponse>(payload)!;
        await userStateService.UpdateStateAsync(forceRefresh: true);
        logger.LogInformation($"Max Connections: {data.MaxConnection}. Subscription End Date: {data.EndDate}");
    }
}
