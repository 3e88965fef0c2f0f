/*
 * Handles text messages received over the named pipe. Each message first asks the shell to show
 * itself. A recognised startup command is then passed to the startup command handler; otherwise an
 * exchange_token query value is used to sign the user in. Started tasks are not awaited but passed
 * to SafeIgnore with the logger.
 */
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Web;
using TordaRen.Common.Extensions;
using TordaRen.Contract.Messages;
using TordaRen.Core.Extensions;
using TordaRen.Core.Interfaces.Application;
using TordaRen.Core.Interfaces.Authentication;
using TordaRen.Infrastructure.Constants;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Services.Application;

public sealed class NamedPipeMessageHandler(
    IMessenger messenger,
    IStartupCommandHandler startupCommandHandler,
    IUserAuthenticator userAuthenticator,
    ILogger<NamedPipeMessageHandler> logger)
    : IRecipient<NamedPipeMessage>
{
    public void Receive(NamedPipeMessage message)
    {
        messenger.SendOnBackgroundThread(ShowShellMessage.Instance);

        var command = message.Content;

        // Content that is not an absolute URI, for example a plain word, is ignored once the shell
        // has been shown.
        if (Uri.TryCreate(command, UriKind.Absolute, out var uri))
        {
            // Only URIs with the "tordaren" scheme are acted on. Any other absolute URI is dropped
            // silently.
            if (!uri.Scheme.Equals("TordaRen".ToLower(), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The host names the command, matched case-insensitively, and the whole original
            // string goes to the handler. Enum.TryParse also accepts numeric text, so IsDefined
            // drops values that match no member, and None is excluded explicitly.
            if (Enum.TryParse(uri.Host, true, out StartupCommand startupCommand) &&
                startupCommand != StartupCommand.None &&
                Enum.IsDefined(startupCommand))
            {
                startupCommandHandler.HandleAsync(command).SafeIgnore(logger);
            }
            else
            {
                NameValueCollection queryCollection = HttpUtility.ParseQueryString(uri.Query);

                foreach (string key in queryCollection.AllKeys)
                {
                    // Handle SSO exchange-token authentication result
                    if (key == "exchange_token")
                    {
                        var exchangeTokenRaw = queryCollection[key];
                        if (exchangeTokenRaw != null)
                        {
                            userAuthenticator
                                .AuthenticateAsync(exchangeTokenRaw)
                                .ContinueWith(task =>
                                {
                                    if (userAuthenticator.IsAuthenticated)
                                    {
                                        messenger.SendOnBackgroundThread(ShowShellMessage.Instance);
                                    }
                                }, TaskContinuationOptions.OnlyOnRanToCompletion)
                                .SafeIgnore(logger);
                        }
                    }
                }
            }
        }
    }
}
