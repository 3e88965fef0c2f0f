/*
 * Keeps the user's subscription-related state current by fetching it from the web API and
 * broadcasting the result. Refreshes come from init, login, resume from suspend and a 30-minute
 * timer, and all go through UpdateStateAsync. Under a lock it either returns the fetch already
 * running or asks a throttle for permission. FetchAndApplyStateAsync writes the volatile state
 * holder, sends four messages, logs expected failures and clears the in-flight task under the same
 * lock. Logout clears the subscription flag, resets the alert-skip setting and stops the timer.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using TordaRen.Common;
using TordaRen.Common.Extensions;
using TordaRen.Common.PowerEvents;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Http;
using TordaRen.Core.Interfaces.Settings;
using TordaRen.Core.Interfaces.State;
using TordaRen.Infrastructure.Http.Exceptions;
using TordaRen.Lifecycle.Events;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace TordaRen.App.Services;

public sealed class UserStateService : IUserStateService, IAfterInit, IRecipient<UserAuthStateChangedMessage>
{
    /// <summary>
    /// Elapsed is raised on a thread-pool thread and repeats every 30 minutes while the timer is
    /// enabled; it stays off until OnAfterInit or a login turns it on.
    /// </summary>
    private readonly System.Timers.Timer _updateStateTimer = new(TimeSpan.FromMinutes(30));
    /// <summary>
    /// Receives forceRefresh on each attempt; a false result skips the fetch entirely.
    /// </summary>
    private readonly Throttle _throttle = new(TimeSpan.FromSeconds(10));
    /// <summary>
    /// Guards _inFlightUpdate both when a fetch starts and when it finishes.
    /// </summary>
    private readonly Lock _updateLock = new();

    private readonly IWebApiService _webApiService;
    private readonly IVolatileStateHolder _volatileStateHolder;
    private readonly IAppSettings _appSettings;
    private readonly IMessenger _messenger;
    private readonly ILogger<UserStateService> _logger;

    /// <summary>
    /// Lets concurrent callers share one request instead of starting parallel ones.
    /// </summary>
    private Task? _inFlightUpdate;

    public UserStateService(
        IWebApiService webApiService,
        IVolatileStateHolder volatileStateHolder,
        IAppSettings appSettings,
        ISystemPowerMonitor systemPowerMonitor,
        IMessenger messenger,
        ILogger<UserStateService> logger)
    {
        _webApiService = webApiService;
        _volatileStateHolder = volatileStateHolder;
        _appSettings = appSettings;
        _messenger = messenger;
        _logger = logger;

        // Resume and timer refreshes use forceRefresh false, so the throttle can skip them.
        systemPowerMonitor.ResumedSuspend += (_, _) =>
        {
            UpdateStateAsync().SafeIgnore(logger);
        };

        _updateStateTimer.Elapsed += (_, _) =>
        {
            UpdateStateAsync().SafeIgnore(logger);
        };
    }

    public async Task OnAfterInit()
    {
        // SuppressThrowing keeps a failed first fetch from failing init. The timer is enabled only
        // if the holder now shows an active subscription, so a user without one gets no periodic
        // refresh until a login.
        await UpdateStateAsync(forceRefresh: false).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        _updateStateTimer.Enabled = _volatileStateHolder.HasActiveSubscription;
    }

    public void Receive(UserAuthStateChangedMessage message)
    {
        if (message.IsLoggedIn)
        {
            UpdateStateAsync(forceRefresh: true).SafeIgnore(_logger);
            // After a login the timer starts whether or not a subscription exists.
            _updateStateTimer.Start();
        }
        else
        {
            _volatileStateHolder.HasActiveSubscription = false;
            _appSettings.SubscriptionExpiringAlertSkippedForDay = 0;
            _updateStateTimer.Stop();
        }
    }

    public Task UpdateStateAsync(bool forceRefresh = false)
    {
        using var _ = _updateLock.EnterScope();

        // If the timer and a resume fire together, the second caller gets the first caller's task
        // and no second request is made.
        if (_inFlightUpdate is { IsCompleted: false } active)
            return active;

        // The throttle is consulted only when no fetch is running.
        if (!_throttle.TryAcquire(forceRefresh))
            return Task.CompletedTask;

        // If the fetch completes synchronously, its finally block re-enters the lock on this
        // thread and runs before this assignment. A completed task is then stored, and the
        // IsCompleted check treats it as nothing in flight.
        return _inFlightUpdate = FetchAndApplyStateAsync();
    }

    private async Task FetchAndApplyStateAsync()
    {
        try
        {
            // ConfigureAwait(false) means the holder writes and messages below may run on a
            // thread-pool thread.
            var userState = await _webApiService
                .GetUserState(CancellationToken.None)
                .ConfigureAwait(false);

            // The holder is written before any message is sent, so recipients that read it see the
            // new values.
            _volatileStateHolder.HasActiveSubscription = userState.HasActiveSubscription;
            _volatileStateHolder.PurchaseChannel = userState.SubscriptionInfo.PurchaseChannel;
            _volatileStateHolder.SubscriptionExpiredTime = userState.SubscriptionInfo.SubscriptionExpiredTime;
            _volatileStateHolder.IsRecurring = userState.SubscriptionInfo.IsRecurring;

            _messenger.Send(new SubscriptionStatusChangedMessage(
                userState.HasActiveSubscription,
                userState.SubscriptionInfo.Status,
                userState.SubscriptionInfo.IsRecurring));

            _messenger.Send(new MfaStatusChangedMessage(userState.IsMfaEnabled));
            _messenger.Send(new ReferralLinkUpdatedMessage(userState.ReferralLink));
            _messenger.Send(new UserTestStatusChangedMessage(userState.IsTestUser));
        }
        catch (OperationCanceledException)
        {
            // Ignore cancellation
        }
        catch (HttpErrorResponseException ex) when (ex.Error.Code is "invalid_token" or "token_expired")
        {
            // Token errors are logged at information level and swallowed. Other error codes and
            // other exception types fault the returned task instead.
            _logger.LogInformation("Token expired while updating user state: {ErrorCode}", ex.Error.Code);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Failed to update user state");
        }
        finally
        {
            // Clearing under the lock lets the next call start a new fetch instead of joining a
            // finished one.
            using var _ = _updateLock.EnterScope();
            _inFlightUpdate = null;
        }
    }
}
