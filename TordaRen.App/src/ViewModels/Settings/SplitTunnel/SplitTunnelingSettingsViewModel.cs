/*
 * Backs the split-tunneling settings page by exposing the domains and apps child view models and
 * the enabled flag read live from app settings. Each activation reloads both child lists. The
 * toggle command writes the inverted flag through the synchronized settings manager and then
 * raises a change notification so bindings re-read it.
 */
using TordaRen.Common.Extensions;
using TordaRen.App.ViewModels.Base;
using TordaRen.Core.Interfaces.Settings;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace TordaRen.App.ViewModels.Settings.SplitTunnel;

public sealed partial class SplitTunnelingSettingsViewModel : LifecycleViewModelBase
{
    private readonly IAppSettings _appSettings;
    private readonly ISynchronizedSettingsManager _synchronizedSettingsManager;
    private readonly ILogger<SplitTunnelingSettingsViewModel> _logger;

    public SplitTunnelingSettingsViewModel(
        IAppSettings appSettings,
        ISynchronizedSettingsManager synchronizedSettingsManager,
        SplitTunnelingDomainsViewModel domainsViewModel,
        SplitTunnelingAppsViewModel appsViewModel,
        ILogger<SplitTunnelingSettingsViewModel> logger)
    {
        _appSettings = appSettings;
        _synchronizedSettingsManager = synchronizedSettingsManager;
        _logger = logger;
        DomainsViewModel = domainsViewModel;
        AppsViewModel = appsViewModel;
    }

    public SplitTunnelingDomainsViewModel DomainsViewModel { get; }

    public SplitTunnelingAppsViewModel AppsViewModel { get; }

    public bool SplitTunnelingEnabled => _appSettings.SplitTunnelingEnabled;

    protected override void OnActivated()
    {
        // The domain reload is not awaited here; it is handed to SafeIgnore with the logger and
        // Error level.
        DomainsViewModel.ReloadItems().SafeIgnore(_logger, LogLevel.Error);
        AppsViewModel.ReloadItems();
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task SetSplitTunneling()
    {
        // The new value is the inverse of the current setting, and the notification follows even
        // if the write fails, so the view shows whatever settings hold.
        await _synchronizedSettingsManager.TrySetSplitTunnelingEnabled(!_appSettings.SplitTunnelingEnabled);
        OnPropertyChanged(nameof(SplitTunnelingEnabled));
    }
}
