/*
 * Exposes the auto-connect settings page. It toggles auto-connect straight through app settings
 * and hands server selection to the injected selector.
 */
using TordaRen.App.ViewModels.Settings.AutoConnect.ServerSelector;
using TordaRen.Core.Interfaces.Settings;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TordaRen.App.ViewModels.Settings.AutoConnect;

public sealed class AutoConnectSettingsViewModel : ObservableObject
{
	private readonly IAppSettings _appSettings;

	public AutoConnectSettingsViewModel(IAppSettings appSettings,
	                                    ServerSelectorViewModel serverSelector)
	{
		_appSettings = appSettings;
		this.ServerSelector = serverSelector;
	}

	public ServerSelectorViewModel ServerSelector { get; }

	/// <summary>
	/// Reads and writes the setting directly, with no local copy and no PropertyChanged raised
	/// here.
	/// </summary>
	public bool UseAutoConnect
	{
		get =>
			this._appSettings.UseAutoConnect;
		set =>
			this._appSettings.UseAutoConnect = value;
	}

	/// <summary>
	/// Going through the SearchFilter setter also makes the selector drop its cached filtered
	/// lists.
	/// </summary>
	public void ClearSearchFilter()
	{
		this.ServerSelector.SearchFilter = string.Empty;
	}
}
