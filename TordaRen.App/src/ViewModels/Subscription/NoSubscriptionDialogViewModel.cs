/*
 * Dialog whose primary action opens the pricing page from the navigable URLs, logging any
 * exception instead of letting it escape the action.
 */
using TordaRen.App.ViewModels.Base;
using TordaRen.Core.Interfaces.Configuration;
using Microsoft.Extensions.Logging;

namespace TordaRen.App.ViewModels.Subscription;

public sealed class NoSubscriptionDialogViewModel : DialogViewModelBase
{
	private readonly INavigableUrls _navigableUrls;
	private readonly ILogger<NoSubscriptionDialogViewModel> _logger;

	public NoSubscriptionDialogViewModel(
		INavigableUrls navigableUrls,
		ILogger<NoSubscriptionDialogViewModel> logger)
	{
		_navigableUrls = navigableUrls;
		_logger = logger;
	}

	protected override Task OnPrimaryAction()
	{
		try
		{
			// A null Pricing entry makes this a no-op, and the action completes synchronously
			// either way.
			_navigableUrls.Pricing?.Open();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to open manage subscriptions URL");
		}

		return Task.CompletedTask;
	}
}
