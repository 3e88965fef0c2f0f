/*
 * Tracks whether the user is signed in and announces every change through the messenger.
 * OnAfterInit restores the email and state from a stored token. AuthenticateAsync exchanges a
 * one-time token for auth info through the web API, saves the token and reports the sign-in.
 * LogOutAsync is also started by RefreshTokenExpiredMessage, and it clears state before ending the
 * server session. Every state change goes through UpdateIsAuthenticatedState, which sets the flag
 * and sends UserAuthStateChangedMessage.
 */
using TordaRen.Common.Extensions;
using TordaRen.Contract.Entities.Authentication;
using TordaRen.Contract.Entities.User;
using TordaRen.Contract.Extensions;
using TordaRen.Contract.Messages;
using TordaRen.Contract.Request.Authentication;
using TordaRen.Core.Extensions;
using TordaRen.Core.Interfaces.Authentication;
using TordaRen.Core.Interfaces.Http;
using TordaRen.Core.Interfaces.State;
using TordaRen.Lifecycle.Events;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TordaRen.Infrastructure.Services.Authentication;

public sealed class UserAuthenticator : IUserAuthenticator, IAfterInit, IRecipient<RefreshTokenExpiredMessage>
{
    private readonly IVolatileStateHolder _volatileStateHolder;
    private readonly IUserAuthInfoStorage _userAuthInfoStorage;
    private readonly IWebApiService _webApiService;
    private readonly IMessenger _messenger;
    private readonly ILogger<UserAuthenticator> _logger;
    /// <summary>
    /// Guards writes to _isAuthenticated; the getter reads the field without taking it.
    /// </summary>
    private readonly Lock _lock;
    private bool _isAuthenticated;

    public UserAuthenticator(
        IVolatileStateHolder volatileStateHolder,
        IUserAuthInfoStorage userAuthInfoStorage,
        IWebApiService webApiService,
        IMessenger messenger,
        ILogger<UserAuthenticator> logger)
    {
        _volatileStateHolder = volatileStateHolder;
        _userAuthInfoStorage = userAuthInfoStorage;
        _webApiService = webApiService;
        _messenger = messenger;
        _logger = logger;
        _lock = new Lock();
    }


    public bool IsAuthenticated
    {
        get => _isAuthenticated;
        set
        {
            using var scope = _lock.EnterScope();
            _isAuthenticated = value;
        }
    }


    public Task OnAfterInit()
    {
        var token = _userAuthInfoStorage.GetAuthToken();
        bool isAuthenticated = token is not null;

        // GetEmail is only called when a token was found; otherwise the email is empty.
        _volatileStateHolder.Email = isAuthenticated
            ? token.GetEmail()
            : string.Empty;
        IsAuthenticated = isAuthenticated;

        UpdateIsAuthenticatedState(isAuthenticated);
        return Task.CompletedTask;
    }

    // Обработчик IRecipient<RefreshTokenExpiredMessage>
    public void Receive(RefreshTokenExpiredMessage message)
    {
        // Receive is synchronous, so the logout is started and not awaited.
        _ = LogOutAsync().SafeIgnore(_logger);
    }


    public async Task AuthenticateAsync(string exchangeToken)
    {
        try
        {
            var authInfo = await _webApiService.GetAuthInfoAsync(new Contract.Request.Authentication.AuthInfoRequest
            {
                ExchangeToken = exchangeToken
            });

            var (token, email) = authInfo.FromAuthInfo();
            await _userAuthInfoStorage.SetAuthTokenAsync(token).ConfigureAwait(false);

            _volatileStateHolder.Email = email;
            // The second argument sends the state message on a background thread instead of the
            // caller's.
            UpdateIsAuthenticatedState(true, true);
        }
        catch
        {
        }
    }

    public async Task LogOutAsync()
    {
        // Local state is cleared and listeners are told first, so they see the logout before the
        // network call returns.
        _volatileStateHolder.Email = string.Empty;
        _volatileStateHolder.HasActiveSubscription = false;
        UpdateIsAuthenticatedState(false);

        // Reports no subscription, matching HasActiveSubscription being reset above.
        _messenger.Send(new SubscriptionStatusChangedMessage(false, SubscriptionStatus.None, false));

        // SuppressThrowing makes a failed server logout not throw, so the stored token is still
        // dropped.
        await _webApiService.LogOutAsync().ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

        _userAuthInfoStorage.DropAuthToken();
    }


    /// <summary>
    /// With sendBackground left false, the message is sent synchronously on the calling thread.
    /// </summary>
    private void UpdateIsAuthenticatedState(bool value, bool sendBackground = false)
    {
        IsAuthenticated = value;
        var messageBase = new UserAuthStateChangedMessage(value);

        if (sendBackground)
            _messenger.SendOnBackgroundThread(messageBase);
        else
            _messenger.Send(messageBase);
    }
}
