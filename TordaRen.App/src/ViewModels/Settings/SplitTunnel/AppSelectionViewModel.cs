/*
 * Presents a modal list of running executables for the user to pick for split tunneling,
 * pre-ticking those already saved in settings. Loading runs on a background task and is restarted
 * when the system/background filter changes. A single cancellation source, held in _loadingCts,
 * means only one load runs at a time. Callers invoke Initialize, show the window, and after a
 * confirmed close read GetSelectedAppPaths, which merges the user's choices with saved paths not
 * currently listed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TordaRen.App.ViewModels.Base;
using TordaRen.Common.AppPaths;
using TordaRen.Common.Extensions;
using TordaRen.Core.Interfaces.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace TordaRen.App.ViewModels.Settings.SplitTunnel;

public sealed partial class AppSelectionViewModel(
    IAppPathsProvider appPathsProvider,
    IAppSettings appSettings,
    ILogger<AppSelectionViewModel> logger
) : ModalWindowViewModelBase
{
    /// <summary>
    /// Backing list for FilteredApps, rebuilt by each completed load and extended by the browse
    /// action.
    /// </summary>
    private readonly List<AppSelectionItemViewModel> _apps = [];
    /// <summary>
    /// Non-null only while a load is in progress; ReloadItems uses it both as the running flag and
    /// to cancel that load.
    /// </summary>
    private CancellationTokenSource? _loadingCts;

    [ObservableProperty] public partial bool ShowSystemAndBackgroundProcesses { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FilteredApps))]
    public partial string SearchText { get; set; } = string.Empty;

    [ObservableProperty] public partial bool IsLoading { get; private set; }

    public bool IsConfirmed { get; private set; }

    /// <summary>
    /// Filtering is recomputed on every read, so changing SearchText or _apps only needs a
    /// FilteredApps change notification.
    /// </summary>
    public IEnumerable<AppSelectionItemViewModel> FilteredApps => _apps.Where(a =>
        a.DisplayName.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
    );

    public void Initialize()
    {
        ReloadItems().SafeIgnore(logger);
    }

    private async Task ReloadItems()
    {
        // Installs a fresh source only when none is held; a non-null result means another load is
        // running.
        var previousCts = Interlocked.CompareExchange(ref _loadingCts, new CancellationTokenSource(), null);

        if (previousCts is not null)
        {
            // Cancels the running load instead of starting a second one; that load's finally block
            // sees the cancellation and calls ReloadItems again, so the newest filter setting is
            // applied.
            previousCts.Cancel();
            return;
        }

        IsLoading = true;
        var cancellationToken = _loadingCts.Token;

        try
        {
            // Enumerating processes and reading their modules is done off the calling thread; the
            // token is checked between processes.
            var runningApps = await Task.Run(() => GetRunningAppsPaths(cancellationToken), cancellationToken);

            var savedApps = appSettings.SplitTunnelApps;
            _apps.Clear();

            // Saved paths are matched case-insensitively, so "C:\App.exe" in settings ticks a
            // running "c:\app.exe".
            _apps.AddRange(runningApps
                .Select(p => new AppSelectionItemViewModel(p)
                {
                    IsSelected = savedApps.Contains(p, StringComparer.OrdinalIgnoreCase)
                })
                .OrderBy(a => a.DisplayName));

            OnPropertyChanged(nameof(FilteredApps));
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Cleared before the possible restart below so that the recursive call can install its
            // own source.
            var cts = _loadingCts;
            _loadingCts = null;
            cts.Dispose();

            // A cancelled load leaves IsLoading true and starts over rather than showing a partial
            // list.
            if (cancellationToken.IsCancellationRequested)
            {
                await ReloadItems().ConfigureAwait(false);
            }
            else
            {
                IsLoading = false;
            }
        }
    }

    private HashSet<string> GetRunningAppsPaths(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var processes = Process.GetProcesses();
        var paths = new HashSet<string>();

        try
        {
            foreach (var process in processes)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // Reading MainModule can throw for protected or exited processes; the catch
                    // below skips such processes.
                    var mainModule = process.MainModule;
                    var filePath = mainModule?.FileName;

                    if (string.IsNullOrEmpty(filePath) || appPathsProvider.IsAppProcess(filePath))
                        continue;

                    // Unless the user asks for them, windowless processes and those under the
                    // Windows folder are hidden.
                    if (!ShowSystemAndBackgroundProcesses &&
                        (process.MainWindowHandle == IntPtr.Zero || filePath.StartsWith(systemFolder)))
                    {
                        continue;
                    }

                    paths.Add(filePath);
                }
                catch
                {
                    // Ignore inaccessible processes
                }
            }
        }
        finally
        {
            // Every Process object is disposed, including when cancellation exits the loop early.
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }

        return paths;
    }

    /// <summary>
    /// Example: saved [A, B], listed B and C with only C ticked; A is kept because it is not
    /// listed, B is dropped as unticked, giving [A, C].
    /// </summary>
    public ImmutableArray<string> GetSelectedAppPaths()
    {
        var listed = _apps.Select(a => a.ExecutablePath).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var finalPaths = new List<string>();

        // Re-add saved apps that are not currently shown in the UI,
        // to preserve them if the user opens the window while some apps are not running.
        finalPaths.AddRange(
            appSettings.SplitTunnelApps
                .Where(p => !listed.Contains(p))
        );

        finalPaths.AddRange(
            _apps.Where(a => a.IsSelected)
                .Select(a => a.ExecutablePath)
        );

        return ImmutableCollectionsMarshal.AsImmutableArray(finalPaths.ToArray());
    }

    protected override Task OnPrimaryAction()
    {
        IsConfirmed = true;
        Close();
        return Task.CompletedTask;
    }

    protected override Task OnSecondaryAction()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Executable files (*.exe)|*.exe",
            Title = "Browse apps",
            CheckFileExists = true,
            CheckPathExists = true,
            AddToRecent = false,
            ShowReadOnly = true
        };

        // ShowDialog returns a nullable bool, so only an explicit true counts as a chosen file.
        if (dialog.ShowDialog() == true)
        {
            var selectedFile = dialog.FileName;

            // Ignore app builded files, which user may have selected
            if (!appPathsProvider.IsAppProcess(selectedFile))
            {
                // A browsed file already in the list is just ticked; otherwise it is appended
                // unsorted at the end.
                var existing = _apps.FirstOrDefault(a =>
                    string.Equals(a.ExecutablePath, selectedFile, StringComparison.OrdinalIgnoreCase)
                );

                if (existing is not null)
                {
                    existing.IsSelected = true;
                }
                else
                {
                    _apps.Add(new AppSelectionItemViewModel(selectedFile) { IsSelected = true });
                }

                OnPropertyChanged(nameof(FilteredApps));
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Each toggle triggers a reload, which cancels and restarts any load still running.
    /// </summary>
    partial void OnShowSystemAndBackgroundProcessesChanged(bool value)
    {
        ReloadItems().SafeIgnore(logger);
    }
}
