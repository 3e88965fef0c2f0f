/*
 * Refreshes the user's subscription and account flags from the web API and fans them out as
 * messages. Refreshes are triggered after init, on login, on resume from suspend and every 30
 * minutes by the timer. All of them go through UpdateStateAsync, where concurrent callers share
 * one in-flight fetch. Fetches are otherwise rate-limited by a 10-second throttle unless forced.
 * The fetch copies subscription fields into the volatile state holder before sending messages.
 * Logging out clears the subscription flag and the skipped-alert day, and stops the timer.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Timers;

using TordaRen.Common;
using TordaRen.Common.Extensions;
using TordaRen.Common.PowerEvents;
using TordaRen.Contract.Messages;
using TordaRen.Contract.Response.User;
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
    /// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why the in-flight task
    /// is guarded by a lock.
    /// </summary>
    private readonly System.Timers.Timer _updateStateTimer = new(TimeSpan.FromMinutes(30));
    private readonly Throttle _throttle = new(TimeSpan.FromSeconds(10));
    private readonly Lock _updateLock = new();

    private readonly IWebApiService _webApiService;
    private readonly IVolatileStateHolder _volatileStateHolder;
    private readonly IAppSettings _appSettings;
    private readonly IMessenger _messenger;
    private readonly ILogger<UserStateService> _logger;

    /// <summary>
    /// Read and written only under _updateLock. It is set by UpdateStateAsync and reset in the
    /// finally block of FetchAndApplyStateAsync.
    /// </summary>
    private Task? _inFlightUpdate;

    public UserStateService
    (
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

        // Resume and timer refreshes are not forced, so they pass through the throttle, and their
        // failures go to SafeIgnore.
        systemPowerMonitor.ResumedSuspend += (_, _) =>
            UpdateStateAsync().SafeIgnore(logger);
        _updateStateTimer.Elapsed += (_, _) =>
            UpdateStateAsync().SafeIgnore(logger);
    }

    public async Task OnAfterInit()
    {
        // SuppressThrowing lets startup continue if the first fetch faults. The timer then runs
        // only if the subscription flag, updated or left as before, is true.
        await UpdateStateAsync().ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        _updateStateTimer.Enabled = _volatileStateHolder.HasActiveSubscription;
    }

    public void Receive(UserAuthStateChangedMessage message)
    {
        if (message.IsLoggedIn)
        {
            // Login forces a refresh past the throttle, but it still joins a fetch already in
            // flight.
            UpdateStateAsync(true).SafeIgnore(_logger);
            _updateStateTimer.Start();
        }
        else
        {
            // Logout resets local state directly, without contacting the API.
            _volatileStateHolder.HasActiveSubscription = false;
            _appSettings.SubscriptionExpiringAlertSkippedForDay = 0;

            _updateStateTimer.Stop();
        }
    }

    public Task UpdateStateAsync(bool forceRefresh = false)
    {
        using var _ = _updateLock.EnterScope();

        // A running fetch is shared: if the timer and resume fire together, the second caller gets
        // the same task, and the throttle is not consulted for it.
        if (_inFlightUpdate is { IsCompleted: false } inFlight)
        {
            return inFlight;
        }

        // A refused throttle returns a completed task, so callers cannot tell a skipped refresh
        // from a finished one.
        if (!_throttle.TryAcquire(forceRefresh))
        {
            return Task.CompletedTask;
        }

        // If the fetch completes synchronously, its finally runs on this thread before the
        // assignment and leaves a completed task here. The IsCompleted check above treats that as
        // no fetch in flight.
        return _inFlightUpdate = FetchAndApplyStateAsync();
    }

    private async Task FetchAndApplyStateAsync()
    {
        try
        {
            // After ConfigureAwait(false) the rest of the method, messages included, may run on a
            // thread-pool thread rather than the caller's.
            UserStateResponse userState = await _webApiService.GetUserState().ConfigureAwait(false);

            // The holder is updated before any message is sent, so recipients that read it see the
            // new values.
            _volatileStateHolder.HasActiveSubscription = userState.HasActiveSubscription;
            _volatileStateHolder.PurchaseChannel = userState.SubscriptionInfo.PurchaseChannel;
            _volatileStateHolder.SubscriptionExpiredTime = userState.SubscriptionInfo.SubscriptionExpiredTime;
            _volatileStateHolder.IsRecurring = userState.SubscriptionInfo.IsRecurring;
            _messenger.Send
            (
                new SubscriptionStatusChangedMessage
                (
                    userState.HasActiveSubscription,
                    userState.SubscriptionInfo.Status,
                    userState.SubscriptionInfo.IsRecurring
                )
            );
            _messenger.Send(new MfaStatusChangedMessage(userState.IsMfaEnabled));
            _messenger.Send(new ReferralLinkUpdatedMessage(userState.ReferralLink));
            _messenger.Send(new UserTestStatusChangedMessage(userState.IsTestUser));
        }
        catch (OperationCanceledException)
        {
        }
        catch (HttpErrorResponseException httpErrorResponseException) when
            (httpErrorResponseException.Error.Code is "invalid_token" or "token_expired")
        {
            _logger.LogInformation
                ("Token expired while updating user state: {ErrorCode}", httpErrorResponseException.Error.Code);
        }
        catch (HttpRequestException httpRequestException)
        {
            // Network failures are logged and leave the previously stored state untouched.
            _logger.LogWarning(httpRequestException, "Failed to update user state");
        }
        finally
        {
            // Reset under the same lock that UpdateStateAsync takes, so a check cannot race with
            // clearing the field.
            using var _ = _updateLock.EnterScope();
            _inFlightUpdate = null;
        }
    }
}
