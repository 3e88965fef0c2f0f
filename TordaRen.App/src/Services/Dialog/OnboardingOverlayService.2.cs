/*
 * Shows the onboarding overlay at startup when no auth token is stored, and again whenever an
 * auth-state message reports a logout after startup has run. Both paths start the overlay without
 * awaiting it and hand its task to SafeIgnore with the logger.
 */
using TordaRen.App.Interfaces;
using TordaRen.App.ViewModels.Onboarding;
using TordaRen.Common.Extensions;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Authentication;
using TordaRen.Lifecycle.Events;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace TordaRen.App.Services.Dialog;

/// <summary>
/// Shows the onboarding wizard over the main window when no user is authenticated
/// (first launch / unauthenticated start) and again when a logout happens.
/// </summary>
public sealed class OnboardingOverlayService : IAfterStartup, IRecipient<UserAuthStateChangedMessage>
{
	private readonly IModalService _modalService;
	private readonly IUserAuthInfoStorage _userAuthInfoStorage;
	private readonly ILogger<OnboardingOverlayService> _logger;
	/// <summary>
	/// Set once in OnAfterStartup; until then Receive ignores logout messages.
	/// </summary>
	private bool _started;

	public OnboardingOverlayService(
		IModalService modalService,
		IUserAuthInfoStorage userAuthInfoStorage,
		ILogger<OnboardingOverlayService> logger)
	{
		_modalService = modalService;
		_userAuthInfoStorage = userAuthInfoStorage;
		_logger = logger;
	}

	public Task OnAfterStartup()
	{
		_started = true;

		// A null token is treated as unauthenticated; any non-null token skips onboarding here.
		if (_userAuthInfoStorage.GetAuthToken() is null)
		{
			_ = _modalService.ShowOverlay<OnboardingViewModel>().SafeIgnore(_logger);
		}

		return Task.CompletedTask;
	}

	public void Receive(UserAuthStateChangedMessage message)
	{
		// Login messages are ignored, so the overlay is only opened and never closed from here.
		if (!message.IsLoggedIn && _started)
		{
			_ = _modalService.ShowOverlay<OnboardingViewModel>().SafeIgnore(_logger);
		}
	}
}
