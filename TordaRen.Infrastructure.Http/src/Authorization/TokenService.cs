using TordaRen.Common.Concurrency;
using TordaRen.Common.Extensions;
using TordaRen.Common.PowerEvents;
using TordaRen.Contract.Messages;
using TordaRen.Contract.Request.Authentication;
using TordaRen.Contract.Extensions;
using TordaRen.Contract.Enums;
using TordaRen.Contract.Entities.Authentication;
using TordaRen.Core.Interfaces.Authentication;
using TordaRen.Core.Interfaces.Token;
using TordaRen.Infrastructure.Http.Authorization.Refresh;
using TordaRen.Lifecycle.Events;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

using System.Timers;

namespace TordaRen.Infrastructure.Http.Authorization;

/// <summary>
/// Reactive, lazy refresh of the access + refresh tokens. The access token
/// is refreshed by a <see cref="System.Timers.Timer"/> armed to fire just
/// before expiry — no polling.
/// </summary>
public sealed class TokenService : ITokenService, IAfterInit, IAppEvent, IRecipient<UserAuthStateChangedMessage>
{
    private static readonly TimeSpan RefreshDebounce = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Must stay larger than RefreshDebounce, or a timer armed right after a refresh could fire
    /// inside the debounce window and do nothing.
    /// </summary>
    private static readonly TimeSpan MinRefreshDelay = RefreshDebounce + TimeSpan.FromSeconds(5);

    private readonly AsyncLock _asyncLock = new();
    /// <summary>
    /// AutoReset is false, so the timer fires once per ArmRefreshTimer call.
    /// </summary>
    private readonly System.Timers.Timer _refreshTimer = new() { AutoReset = false };
    private readonly IWebTokenRefresher _webTokenRefresher;
    private readonly IUserAuthInfoStorage _userAuthInfoStorage;
    private readonly IMessenger _messenger;
    private readonly ILogger<TokenService> _logger;
    private DateTime _lastRefreshTime;

    public TokenService(
            IWebTokenRefresher webTokenRefresher,
            IUserAuthInfoStorage userAuthInfoStorage,
            ISystemPowerMonitor systemPowerMonitor,
            IMessenger messenger,
            ILogger<TokenService> logger)
    {
        _webTokenRefresher = webTokenRefresher;
        _userAuthInfoStorage = userAuthInfoStorage;
        _messenger = messenger;
        _logger = logger;
        _refreshTimer.Elapsed += OnRefreshTimerElapsed;
        // The handler is never removed, so this service stays subscribed for as long as the power
        // monitor lives.
        systemPowerMonitor.ResumedSuspend += (_, _) => HandleTokenAsync().SafeIgnore(logger);
    }

    public async Task OnAfterInit()
    {
        await HandleTokenAsync();
    }

    public void Receive(UserAuthStateChangedMessage message)
    {
        if (message.IsLoggedIn)
        {
            _ = HandleTokenAsync().SafeIgnore(_logger);
        }
        else
        {
            // On logout only the timer is stopped. A refresh already in progress still runs to
            // completion.
            _refreshTimer.Stop();
        }
    }

    /// <summary>
    /// Refreshes the access + refresh tokens, unless another refresh
    /// completed within <see cref="RefreshDebounce"/>. Safe to call from the
    /// timer, from <see cref="OnAfterInit"/>, from <see cref="Receive"/>
    /// on login, and from the power monitor's resume callback — an
    /// <see cref="AsyncLock"/> guarantees only one refresh runs at a time.
    /// </summary>
    public async Task RefreshCurrentTokenIfNecessaryAsync(CancellationToken cancellationToken = default)
    {
        var token = _userAuthInfoStorage.GetAuthToken();
        // The token is read outside the lock and is not read again inside it. This is why the
        // timestamp check below is what prevents a duplicate refresh.
        if (token is null)
        {
            return;
        }

        using var _ = await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false);

        // Another caller may have refreshed while we waited for the lock.
        if (_lastRefreshTime != default && DateTime.Now - RefreshDebounce < _lastRefreshTime)
        {
            return;
        }

        var refreshResult = await _webTokenRefresher.RefreshToken(
            new RefreshTokenRequest { RefreshToken = token.RefreshToken },
            cancellationToken).ConfigureAwait(false);

        switch (refreshResult.Status)
        {
            case TokenRefreshStatus.Ok:
                _lastRefreshTime = DateTime.Now;
                await _userAuthInfoStorage.SetAuthTokenAsync(refreshResult.Token).ConfigureAwait(false);
                ArmRefreshTimer(refreshResult.TimeToRefresh - DateTimeOffset.UtcNow);
                _messenger.Send(RefreshTokenUpdatedMessage.Instance);
                break;
            // Expired does not re-arm the timer, so no refresh is scheduled until a new login
            // message arrives.
            case TokenRefreshStatus.Expired:
                _messenger.Send(RefreshTokenExpiredMessage.Instance);
                break;
        }
    }

    private async Task HandleTokenAsync()
    {
        var token = _userAuthInfoStorage.GetAuthToken();
        if (token is null)
        {
            return;
        }

        var timeToRefresh = token.AccessToken.GetTimeToRefresh() - DateTimeOffset.UtcNow;
        if (timeToRefresh < TimeSpan.Zero)
        {
            // Already inside the refresh window — refresh right now.
            await RefreshCurrentTokenIfNecessaryAsync();
        }
        else
        {
            ArmRefreshTimer(timeToRefresh);
        }
    }

    private void ArmRefreshTimer(TimeSpan delay)
    {
        // Stopping before changing Interval re-arms the timer with a fresh countdown and drops any
        // pending fire, so only the latest expiry schedule counts.
        _refreshTimer.Stop();
        // The interval is floored at MinRefreshDelay, so a negative or tiny delay still waits 15
        // seconds. That keeps a timer refresh outside the 10-second debounce window of the refresh
        // that armed it, where it would otherwise be skipped.
        _refreshTimer.Interval = Math.Max(delay.TotalMilliseconds, MinRefreshDelay.TotalMilliseconds);
        _refreshTimer.Start();
    }

    private void OnRefreshTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        _logger.LogInformation("Triggering timer-based refresh");
        _ = RefreshCurrentTokenIfNecessaryAsync().SafeIgnore(_logger);
    }
}
