/*
 * Drives the startup popup shown when backend servers cannot be reached, tracking internet access
 * from network status messages and letting the user retry or quit. The primary action disconnects
 * the VPN when HasVpnConnection is set, asks the availability service again, and closes the popup
 * only on success. The secondary action, and any close without a successful recovery, end the
 * process.
 */
using TordaRen.App.ViewModels.Base;
using TordaRen.Common.Concurrency;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Connections;
using TordaRen.Core.Interfaces.Network;
using TordaRen.Core.Interfaces.VPN.Handlers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels.Resiliency;

/// <summary>
/// Shown at application startup when no connection to backend servers is possible.
/// </summary>
public sealed partial class NoBackendAvailabilityOnAppStartupViewModel :
	PopupWindowViewModelBase,
	IRecipient<NetworkConnectionStatusChangedMessage>
{
	private readonly IVpnConnectionDisconnectHandler _vpnServiceCaller;
	private readonly IBackendServersAvailabilityService _backendServersAvailabilityService;

	[ObservableProperty]
	public partial bool HasInternetAccess { get; private set; }
	
	[ObservableProperty]
	public partial bool HasVpnConnection { get; set; }

	/// <summary>
	/// Only a successful retry sets this true, and it is the one thing that stops OnModalClosed
	/// from ending the process.
	/// </summary>
	public bool RecoveredSuccessfully
	{
		get;
		private set;
	}
	
	[ObservableProperty]
	public partial bool RetryFailed { get; private set; }

	[ObservableProperty]
	public partial bool IsRetrying { get; private set; }

	public NoBackendAvailabilityOnAppStartupViewModel(
		INetworkConnectionStatusService networkConnectionStatusService,
		IVpnConnectionDisconnectHandler vpnServiceCaller,
		IBackendServersAvailabilityService backendServersAvailabilityService)
	{
		_vpnServiceCaller = vpnServiceCaller;
		_backendServersAvailabilityService = backendServersAvailabilityService;
		
		HasInternetAccess = networkConnectionStatusService.HasInternetAccess;
	}
	
	public void Receive(NetworkConnectionStatusChangedMessage message)
	{
		// The message can arrive off the UI thread, so the bound property is set on it.
		UiThreadDispatcher.Post(() => HasInternetAccess = message.HasInternetAccess);
	}

	protected override async Task OnPrimaryAction()
	{
		await TryRecoverAsync()
			.ConfigureAwait(continueOnCapturedContext: false);
	}

	protected override Task OnSecondaryAction()
	{
		Exit();
		return Task.CompletedTask;
	}

	protected override Task OnModalClosed()
	{
		if (!RecoveredSuccessfully)
		{
			Exit();
		}

		return Task.CompletedTask;
	}

	private async Task TryRecoverAsync()
	{
		if (HasVpnConnection)
		{
			await _vpnServiceCaller.Disconnect();
		}
		
		// IsRetrying covers only the availability check, not the VPN disconnect awaited before it.
		IsRetrying = true;

		var recoveredSuccessfully = await _backendServersAvailabilityService.AreBackendServersAvailableAsync();
		IsRetrying = false;
		if (recoveredSuccessfully)
		{
			RecoveredSuccessfully = true;
			Close();
		}
		else
		{
			// Setting true then false raises two change notifications and leaves the flag false.
			// Every failed retry therefore produces a fresh false-to-true change, even after an
			// earlier failure.
			RetryFailed = true;
			RetryFailed = false;
		}
	}

	private static void Exit()
	{
		// Environment.Exit ends the whole process with code 0, so nothing after these calls runs.
		Environment.Exit(0);
	}
}
