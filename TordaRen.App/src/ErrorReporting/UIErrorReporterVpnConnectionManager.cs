/*
 * Decorates an IVpnConnectionManager so that connect failures become UI feedback instead of
 * exceptions. Properties, Disconnect and GetConnectedVpnServer forward unchanged, while both
 * Connect overloads go through DoConnect. A subscription-limit error shows a modal and can retry,
 * cancellation is swallowed, and any other error is logged and shown as a warning.
 */
using TordaRen.Core.Interfaces;
using TordaRen.Core.Interfaces.VPN;
using Microsoft.Extensions.Logging;
using TordaRen.Core.Interfaces.Authentication;
using TordaRen.Core.Interfaces.Connections;
using TordaRen.Core.Interfaces.State;

namespace TordaRen.App.ErrorReporting;

public sealed class UIErrorReporterVpnConnectionManager(
	IVpnConnectionManager decorated,
	IAppSettings appSettings,
	Interfaces.IModalService modalService,
	IUserAuthenticator userAuthenticator,
	IUserStateService userStateService,
	Interfaces.IErrorMessageProvider errorMessageProvider,
	IUserAuthInfoStorage userAuthInfoStorage,
	INetworkConnectionStatusService networkConnectionStatusService,
	IIdentityUrlResolver identityUrlResolver,
	ILogger<UIErrorReporterVpnConnectionManager> logger) : IVpnConnectionManager
{
	public Contract.Entities.Authentication.ServerCredentials CurrentConnectionCredentials => decorated.CurrentConnectionCredentials;

	public bool CurrentConnectionUsedPrivatePool => decorated.CurrentConnectionUsedPrivatePool;

	public Task Connect(VPN.Contract.Entities.ConnectParameters connectParameters, CancellationToken cancellationToken)
	{
		return DoConnect(() => decorated.Connect(connectParameters, cancellationToken));
	}

	public Task Connect(Contract.Entities.Authentication.ServerCredentials credentials, bool usePrivatePool, CancellationToken cancellationToken)
	{
		return DoConnect(() => decorated.Connect(credentials, usePrivatePool, cancellationToken));
	}

	/// <summary>
	/// Takes a factory rather than a task so each retry starts a fresh connect call. Retries are
	/// recursive and unbounded: every time the modal returns true another attempt runs, which may
	/// show the modal again.
	/// </summary>
	private async Task DoConnect(Func<Task> connectFunc)
	{
		try
		{
			await connectFunc().ConfigureAwait(false);
		}
		catch (Infrastructure.Http.Exceptions.HttpErrorResponseException ex) when (ex.Error.Code == "uuid_subscription_limited")
		{
			try
			{
				var result = await modalService.ShowModalAsync(new Controls.Modal.SubscriptionLimitReachedModal());
				if (result == true)
				{
					await Task.Delay(500);
					await DoConnect(connectFunc).ConfigureAwait(false);
				}
			}
			catch (OperationCanceledException) { }
			catch (Exception ex2)
			{
				logger.LogError(ex2, "Failed to open subscription limit reached modal");
				// The warning text is built from the original connect error ex, not from the modal
				// failure, and the warning is not awaited.
				_ = modalService.ShowWarningAsync(errorMessageProvider.GetConnectRequestErrorMessage(ex), true);
			}
		}
		catch (OperationCanceledException) { }
		catch (Exception ex)
		{
			var errorLocationUrl = identityUrlResolver.IdentityBaseUrl;

			logger.LogError(ex, "Error during connect request. Identity URL: {IdentityUrl}", errorLocationUrl);
			// The warning is fire-and-forget, so the returned task completes without waiting for
			// the user to close it.
			_ = modalService.ShowWarningAsync(errorMessageProvider.GetConnectRequestErrorMessage(ex), true);
		}
	}

	public Task Disconnect()
	{
		return decorated.Disconnect();
	}

	public Task<Contract.Entities.Server.VpnServer> GetConnectedVpnServer()
	{
		return decorated.GetConnectedVpnServer();
	}
}
