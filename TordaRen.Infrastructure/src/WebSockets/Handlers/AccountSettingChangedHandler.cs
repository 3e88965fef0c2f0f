/*
 * Handles change_account_settings web socket messages. It reads the MFA flag from the JSON payload
 * and broadcasts it on a background thread; other settings in the payload are ignored.
 */
using TordaRen.Contract.Messages;
using TordaRen.Contract.WebSocket.Responses;
using TordaRen.Core.Extensions;
using TordaRen.Infrastructure.WebSockets.Abstract;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace TordaRen.Infrastructure.WebSockets.Handlers;

internal sealed class AccountSettingChangedHandler(IMessenger messenger, ILogger<AccountSettingChangedHandler> logger) : IWebSocketMessageHandler
{
    public string Type => "change_account_settings";

    public Task Handle(string payload)
    {
        // An empty payload throws. The connection service's ProcessMessage catches and logs
        // handler exceptions, so the socket stays open.
        if(string.IsNullOrEmpty(payload))
        {
            throw new ArgumentException("This handler requires non-empty payload", nameof(payload));
        }

        // Malformed JSON throws JsonException, which also ends up in the connection service's
        // error log.
        AccountSettingsChangeResponse settingChange = JsonSerializer.Deserialize<AccountSettingsChangeResponse>(payload)!;
        
        // we only handle MFA change for now
        bool isMfaEnabled = settingChange.IsMfaEnabled;

        messenger.SendOnBackgroundThread(new MfaStatusChangedMessage(isMfaEnabled));

        logger.LogInformation("MFA status changed to {IsMfaEnabled}", isMfaEnabled);

        return Task.CompletedTask;
    }
}
