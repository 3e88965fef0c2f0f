/*
 * Keeps the stored auth token fresh. A one-shot timer is scheduled for the access token's refresh
 * time, or the refresh runs at once if that time has passed. The refresh sends the refresh token
 * to the web refresher and stores the result. Startup, login messages and resume from suspend all
 * go through HandleTokenAsync, and logout stops the timer. Refreshes run one at a time under an
 * async lock and report their outcome through the two events.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using TordaRen.Common.Concurrency;
using TordaRen.Common.Extensions;
using TordaRen.Common.PowerEvents;
using TordaRen.Contract.Entities.Authentication;
using TordaRen.Contract.Enums;
using TordaRen.Contract.Extensions;
using TordaRen.Contract.Messages;
using TordaRen.Contract.Request.Authentication;
using TordaRen.Core.Interfaces;
using TordaRen.Core.Interfaces.Authentication;
using TordaRen.Infrastructure.Http.Authorization.Refresh;
using TordaRen.Lifecycle.Events;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Http.Authorization;

public sealed class TokenService : ITokenService, IAfterInit, IRecipient<UserAuthStateChangedMessage>
{
    private readonly IUserAuthInfoStorage _userAuthInfoStorage;
    private readonly IWebTokenRefresher _webTokenRefresher;
    private readonly ILogger<TokenService> _logger;
    private readonly AsyncLock _asyncLock = new ();
    /// <summary>
    /// One-shot timer: it fires once per Start, and only a successful refresh or HandleTokenAsync
    /// starts it again.
    /// </summary>
    private readonly System.Timers.Timer _refreshTimer = new () { AutoReset = false };
    /// <summary>
    /// The default value means no refresh has succeeded yet, so the ten-second throttle does not
    /// apply.
    /// </summary>
    private DateTime _lastRefreshTime;

    public event EventHandler? RefreshTokenExpired;
    public event EventHandler? RefreshTokenUpdated;

    public TokenService(IUserAuthInfoStorage userAuthInfoStorage, IWebTokenRefresher webTokenRefresher, ILogger<TokenService> logger)
    {
        _userAuthInfoStorage = userAuthInfoStorage;
        _webTokenRefresher = webTokenRefresher;
        _logger = logger;

        _refreshTimer.Elapsed += OnRefreshTimerElapsed;
        // The token is checked again after resume from suspend, and the event handler does not
        // await that task.
        PowerEvents.ResumedSuspend += (_, _) => HandleTokenAsync().SafeIgnore(logger);
    }

    public async Task OnAfterInit() => await HandleTokenAsync();

    public void Receive(UserAuthStateChangedMessage message)
    {
        // On logout the timer is stopped, so it starts no further refresh.
        if (message.IsLoggedIn)
            HandleTokenAsync().SafeIgnore(_logger);
        else
            _refreshTimer.Stop();
    }

    public async Task RefreshCurrentTokenIfNecessaryAsync(CancellationToken cancellationToken = default)
    {
        var token = _userAuthInfoStorage.GetAuthToken();
        if (token == null) return;
            
        using (await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
        {
            // Throttle example: after a success at time T, a call at T+5s computes T+5s-10s =
            // T-5s, which is before T, so it returns; a call at T+11s goes on to refresh.
            if (_lastRefreshTime != default && DateTime.Now - TimeSpan.FromSeconds(10) < _lastRefreshTime)
                return;

            var request = new RefreshTokenRequest { RefreshToken = token.RefreshToken };
            var refreshResult = await _webTokenRefresher.RefreshToken(request, cancellationToken);
            switch (refreshResult.Status)
            {
                case TokenRefreshStatus.Success:
                    _lastRefreshTime = DateTime.Now;
                    await _userAuthInfoStorage.SetAuthTokenAsync(refreshResult.Token).ConfigureAwait(false);
                    _refreshTimer.Stop();
                    // Interval is the time until TimeToRefresh; a TimeToRefresh already in the
                    // past is kept at the smallest positive value.
                    _refreshTimer.Interval = Math.Max(1, (refreshResult.TimeToRefresh - DateTimeOffset.UtcNow).TotalMilliseconds);
                    _refreshTimer.Start();
                    RefreshTokenUpdated?.Invoke(this, EventArgs.Empty);
                    break;
                // Only AuthExpired raises the expiry event; any other status leaves the stored
                // token and the timer as they are.
                case TokenRefreshStatus.AuthExpired:
                    RefreshTokenExpired?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }
    }

    private async Task HandleTokenAsync()
    {
        var token = _userAuthInfoStorage.GetAuthToken();
        if (token == null) return;
        // A negative value means the refresh time has passed: 30s ago gives -30s and an immediate
        // refresh, while 5 minutes ahead gives a 300000 ms timer.
        var timeToRefresh = token.AccessToken.GetTimeToRefresh() - DateTimeOffset.UtcNow;
        if (timeToRefresh < TimeSpan.Zero)
            await RefreshCurrentTokenIfNecessaryAsync();
        else
        {
            _refreshTimer.Interval = timeToRefresh.TotalMilliseconds;
            _refreshTimer.Start();
        }
    }
        
    private void OnRefreshTimerElapsed(Object? sender, ElapsedEventArgs e)
    {
        // Elapsed runs on a timer thread, and the refresh started here still goes through the lock
        // and the throttle.
        _logger.LogInformation("Triggering timer-based refresh");
        RefreshCurrentTokenIfNecessaryAsync().SafeIgnore(_logger);
    }
}
