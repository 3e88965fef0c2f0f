/*
 * Keeps the subscription flags in app settings in step with the server's user state and broadcasts
 * the results. A refresh runs after init, on resume from suspend, on login and every 30 minutes
 * while the timer is enabled, and logout clears the subscription flags and stops the timer. Each
 * refresh writes settings before sending the subscription, MFA and referral messages.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TordaRen.Common.PowerEvents;
using TordaRen.Common.Extensions;
using TordaRen.Contract.Messages;
using TordaRen.Contract.Response.User;
using TordaRen.Core.Interfaces;
using TordaRen.Core.Interfaces.Http.WebApi;
using System.Timers;
using Timer = System.Timers.Timer;
using TordaRen.Lifecycle.Events;
using CommunityToolkit.Mvvm.Messaging;
using TordaRen.Core.Interfaces.Connections;
using TordaRen.Core.Interfaces.State;

namespace TordaRen.App.Services;

public sealed class UserStateService : IUserStateService, IAfterInit, IRecipient<UserAuthStateChangedMessage>
{
	/// <summary>
	/// System.Timers.Timer repeats by default and raises Elapsed on a thread-pool thread, so a
	/// timed refresh can overlap one started by another trigger.
	/// </summary>
	private readonly Timer _updateStateTimer = new(TimeSpan.FromMinutes(30));
	private readonly IWebInternalService _webInternalService;
	private readonly IAppSettings _appSettings;
	private readonly IMessenger _messenger;
	private readonly ILogger<UserStateService> _logger;

	public UserStateService(
		IWebInternalService webInternalService,
		IAppSettings appSettings,
		IMessenger messenger,
		ILogger<UserStateService> logger)
	{
		_webInternalService = webInternalService;
		_appSettings = appSettings;
		_messenger = messenger;
		_logger = logger;

		PowerEvents.ResumedSuspend += (_, _) => UpdateStateAsync().SafeIgnore(logger);
		_updateStateTimer.Elapsed += (_, _) => UpdateStateAsync().SafeIgnore(logger);
	}

	public async Task OnAfterInit()
	{
		// SuppressThrowing lets the next line run even if the first refresh fails, and the timer
		// is then enabled only if the settings report an active subscription.
		await UpdateStateAsync().ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
		_updateStateTimer.Enabled = _appSettings.HasActiveSubscription;
	}

	public void Receive(UserAuthStateChangedMessage message)
	{
		if (message.IsLoggedIn)
		{
			UpdateStateAsync().SafeIgnore(_logger);
			// On login the timer starts whether or not there is a subscription.
			_updateStateTimer.Start();
		}
		else
		{
			_appSettings.HasActiveSubscription = false;
			_appSettings.SubscriptionExpiringAlertSkippedForDay = 0;
			_updateStateTimer.Stop();
		}
	}

	/// <summary>
	/// Only cancellation, token errors and HttpRequestException are handled here, and any other
	/// exception, e.g. from a null SubscriptionInfo, reaches the caller.
	/// </summary>
	public async Task UpdateStateAsync()
	{
		try
		{
			var userStateResponse = await _webInternalService.GetUserState().ConfigureAwait(false);

			_appSettings.HasActiveSubscription = userStateResponse.HasActiveSubscription;
			_appSettings.SubscriptionExpiredTime = userStateResponse.SubscriptionInfo.SubscriptionExpiredTime;

			_messenger.Send(new SubscriptionStatusChangedMessage(userStateResponse.HasActiveSubscription, userStateResponse.SubscriptionInfo.Status));
			_messenger.Send(new MfaStatusChangedMessage(userStateResponse.IsMfaEnabled));
			_messenger.Send(new ReferralLinkUpdatedMessage(userStateResponse.ReferralLink));
		}
		catch (OperationCanceledException)
		{
			// ignore
		}
		catch (Infrastructure.Http.Exceptions.HttpErrorResponseException ex) when (ex.Error.Code is "invalid_token" or "token_expired")
		{
			_logger.LogInformation("Token expired while updating user state: {ErrorCode}", ex.Error.Code);
		}
		catch (HttpRequestException ex)
		{
			_logger.LogWarning(ex, "Failed to update user state");
		}
	}
}
