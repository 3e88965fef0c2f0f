/*
 * Keeps the stored login token in sync with a UserAuthStateChangedMessage sent to listeners. At
 * startup it reports whether a token is already stored. Logging in trades an exchange token for a
 * token and email. Logging out clears them and also reports that there is no active subscription.
 */
using TordaRen.Contract.Messages;
using TordaRen.Core.Extensions;
using TordaRen.Core.Interfaces;
using TordaRen.Core.Interfaces.Authentication;
using TordaRen.Core.Interfaces.Http.WebApi;
using TordaRen.Lifecycle.Events;
using CommunityToolkit.Mvvm.Messaging;
using TordaRen.Contract.Extensions;
using TordaRen.Contract.Request.Authentication;

namespace TordaRen.Infrastructure.Services.Authentication;

public sealed class UserAuthenticator(
    IAppSettings appSettings,
    IUserAuthInfoStorage userAuthInfoStorage,
    IWebAuthenticationService webAuthenticationService,
    IMessenger messenger) : IUserAuthenticator, IAfterInit
{
    public Task OnAfterInit()
    {
        var isAuthenticated = userAuthInfoStorage.GetAuthToken() != null;
        messenger.Send(new UserAuthStateChangedMessage(isAuthenticated));
        return Task.CompletedTask;
    }

    public async Task AuthenticateAsync(string exchangeToken)
    {
        try
        {
            // If the exchange or the storing fails, the catch below ends the method without
            // sending any message, so listeners keep the previous state.
            var authInfo = await webAuthenticationService.GetAuthInfoAsync(new AuthInfoRequest
            {
                ExchangeToken = exchangeToken
            });
            var (token, email) = authInfo.FromAuthInfo();
            await userAuthInfoStorage.SetAuthTokenAsync(token)
                .ConfigureAwait(false);
            appSettings.Email = email;

            messenger.SendOnBackgroundThread(new UserAuthStateChangedMessage(true));
        }
        catch
        {
            // Ignore authentication errors
        }
    }

    public async Task LogOutAsync()
    {
        // SuppressThrowing lets local logout go ahead even when the server call fails.
        await webAuthenticationService.LogOutAsync().ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        appSettings.Email = string.Empty;
        appSettings.HasActiveSubscription = false;
        userAuthInfoStorage.DropAuthToken();

        // Both messages are sent synchronously, and only after the settings and token have been
        // cleared.
        messenger.Send(new UserAuthStateChangedMessage(false));
        messenger.Send(new SubscriptionStatusChangedMessage(false));
    }
}
