/*
 * Shows the executables saved for split tunneling and lets the user add or remove them. Settings
 * are the source of truth: every change is written through the synchronized settings manager, and
 * then Items is rebuilt from appSettings. Adding goes through the AppSelectionViewModel modal,
 * whose result already contains the full merged path list.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using TordaRen.App.Services.Modals;
using TordaRen.Core.Interfaces.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TordaRen.App.ViewModels.Settings.SplitTunnel;

public sealed partial class SplitTunnelingAppsViewModel(
    IAppSettings appSettings,
    ISynchronizedSettingsManager synchronizedSettingsManager,
    IModalService modalService
) : ObservableObject
{
    private readonly Lock _reloadLock = new();

    /// <summary>
    /// Rebuilt wholesale by ReloadItems rather than edited incrementally, except for the early
    /// removal in Remove.
    /// </summary>
    public ObservableCollection<AppSelectionItemViewModel> Items { get; } = [];

    /// <summary>
    /// Computed from Items, so ReloadItems raises its change notification explicitly.
    /// </summary>
    public bool HasItems => Items.Count > 0;

    [RelayCommand]
    private async Task OpenAdd()
    {
        AppSelectionViewModel? appSelectionViewModel = null;
        await modalService.ShowModalWindow<AppSelectionViewModel>(vm =>
        {
            vm.Initialize();
            appSelectionViewModel = vm;
        });

        // Dismissing the modal without confirming, or never receiving the view model, leaves
        // settings unchanged.
        if (appSelectionViewModel is not { IsConfirmed: true }) return;

        var selectedPaths = appSelectionViewModel.GetSelectedAppPaths();

        // The selection replaces the saved list rather than being appended to it.
        await synchronizedSettingsManager.TrySetSplitTunnelApps(selectedPaths);
        ReloadItems();
    }

    [RelayCommand]
    private async Task Remove(AppSelectionItemViewModel app)
    {
        // An item not present in Items stops here, so settings are not touched.
        if (!Items.Remove(app)) return;

        var updatedStrings = appSettings.SplitTunnelApps.Remove(
            app.ExecutablePath,
            StringComparer.OrdinalIgnoreCase
        );

        await synchronizedSettingsManager.TrySetSplitTunnelApps(updatedStrings);
        ReloadItems();
    }

    public void ReloadItems()
    {
        // Serialises concurrent rebuilds so Clear and the re-adding of items from one call do not
        // interleave with another.
        using var _ = _reloadLock.EnterScope();
        Items.Clear();

        foreach (var savedPath in appSettings.SplitTunnelApps)
        {
            Items.Add(new AppSelectionItemViewModel(savedPath));
        }

        OnPropertyChanged(nameof(HasItems));
    }
}
