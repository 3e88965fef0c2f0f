/*
 * Runs the WiX engine's plan and apply for the current launch action and shows the phase, current
 * package and progress while it works. OnStepBegin asks for a plan; a successful PlanComplete
 * starts Apply with the view handle; ApplyComplete then navigates to the succeeded, failed or
 * cancelled step. Engine callbacks can arrive off the UI thread, so the phase, the
 * point-of-no-return flag and the MSI status are guarded by lock(this), and navigation and
 * cancel-button changes are sent to the dispatcher. Cancelling is cooperative: HandleCancellation
 * only marks the phase, and later cancellable callbacks turn that mark into e.Cancel until an MSI
 * package has begun executing.
 */
using TordaRen.Installer.Bootstrapper.App.Interfaces;
using TordaRen.Installer.Bootstrapper.App.Models;
using TordaRen.UI.Shared.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Windows;
using WixToolset.BootstrapperApplicationApi;

namespace TordaRen.Installer.Bootstrapper.App.ViewModels.Steps
{
    public sealed partial class WorkerStepViewModel : StepViewModel
    {
        private BootstrapperApp _bootstrapper;
        private readonly BootstrapperApplicationData _bootstrapperAppData = new BootstrapperApplicationData();
        private ActionPhaze _actionPhaze;
        /// <summary>
        /// Phase count reported by ApplyBegin; RefreshTotalProgress divides the summed percentages
        /// by it.
        /// </summary>
        private int _progressPhazes;
        private int _cacheProgress;
        private int _executeProgress;
        /// <summary>
        /// Becomes true once an MSI package starts executing with no cancel pending, and is never
        /// reset; after that, cancel requests are ignored.
        /// </summary>
        private bool _pastPointOfNoReturn;
        /// <summary>
        /// Status of the most recently completed MSI package; ApplyComplete reads it to decide
        /// whether a cancelled run still counts as success.
        /// </summary>
        private int? _msiPackageStatus;

        public ActionPhaze ActionPhaze
        {
            get => _actionPhaze;

            private set
            {
                // Cancelling is sticky, so later engine events such as PlanBegin or
                // ExecutePackageBegin cannot overwrite a pending cancel and lose it.
                if (_actionPhaze == ActionPhaze.Cancelling)
                    return;

                _actionPhaze = value;
                OnPropertyChanged(nameof(ActionPhaze));
            }
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ProcessingPackageDescription))]
        public partial string ProcessingPackageName { get; private set; }

        public string ProcessingPackageDescription =>
            LocalizationExtensions.LocalizedKey("processing__windows") + " " + ProcessingPackageName;

        [ObservableProperty] public partial int TotalProgress { get; private set; }

        /// <summary>
        /// Every handler added here is removed in DetachBootstrapper, which relies on the instance
        /// stored in _bootstrapper.
        /// </summary>
        public override void AttachBootstrapper(BootstrapperApp bootstrapper)
        {
            _bootstrapper = bootstrapper;
            _bootstrapper.PlanBegin += OnPlanBegin;
            _bootstrapper.PlanComplete += OnPlanComplete;
            _bootstrapper.ApplyBegin += OnApplyBegin;
            _bootstrapper.ApplyComplete += OnApplyComplete;
            _bootstrapper.ExecutePackageBegin += OnExecutePackageBegin;
            _bootstrapper.ExecutePackageComplete += OnExecutePackageComplete;
            _bootstrapper.PauseAutomaticUpdatesBegin += OnPauseAutoUpdateBegin;
            _bootstrapper.SystemRestorePointBegin += OnSystemRestorePointBegin;
            _bootstrapper.CacheAcquireProgress += OnCacheAcquireProgress;
            _bootstrapper.CacheContainerOrPayloadVerifyProgress += OnCacheContainerOrPayloadVerifyProgress;
            _bootstrapper.CachePayloadExtractProgress += OnCachePayloadExtractProgress;
            _bootstrapper.CacheVerifyProgress += OnCacheVerifyProgress;
            _bootstrapper.CacheComplete += OnCacheComplete;
            _bootstrapper.ExecuteProgress += OnExecuteProgress;
        }

        public override void DetachBootstrapper()
        {
            _bootstrapper.PlanBegin -= OnPlanBegin;
            _bootstrapper.PlanComplete -= OnPlanComplete;
            _bootstrapper.ApplyBegin -= OnApplyBegin;
            _bootstrapper.ApplyComplete -= OnApplyComplete;
            _bootstrapper.ExecutePackageBegin -= OnExecutePackageBegin;
            _bootstrapper.ExecutePackageComplete -= OnExecutePackageComplete;
            _bootstrapper.PauseAutomaticUpdatesBegin -= OnPauseAutoUpdateBegin;
            _bootstrapper.SystemRestorePointBegin -= OnSystemRestorePointBegin;
            _bootstrapper.CacheAcquireProgress -= OnCacheAcquireProgress;
            _bootstrapper.CacheContainerOrPayloadVerifyProgress -= OnCacheContainerOrPayloadVerifyProgress;
            _bootstrapper.CachePayloadExtractProgress -= OnCachePayloadExtractProgress;
            _bootstrapper.CacheVerifyProgress -= OnCacheVerifyProgress;
            _bootstrapper.CacheComplete -= OnCacheComplete;
            _bootstrapper.ExecuteProgress -= OnExecuteProgress;
        }

        public override void OnStepBegin()
        {
            // Requires AttachBootstrapper to have run first; the result comes back through
            // OnPlanBegin and OnPlanComplete.
            _bootstrapper.Engine.Plan(_bootstrapper.Action);
        }

        public override void HandleCancellation(IExitManager exitManager)
        {
            lock (this)
            {
                // Past this point the request is ignored and the run continues to completion.
                if (_pastPointOfNoReturn)
                    return;

                ActionPhaze = ActionPhaze.Cancelling;
            }
        }

        private void OnPlanBegin(object sender, PlanBeginEventArgs e)
        {
            lock (this)
                ActionPhaze = ActionPhaze.Planning;
        }

        private void OnPlanComplete(object sender, PlanCompleteEventArgs e)
        {
            // A negative plan status goes straight to the failed step, and Apply is never started.
            if (IsFailureStatus(e.Status))
            {
                ExecuteOnUiThread(() =>
                {
                    lock (this)
                    {
                        ActionPhaze = ActionPhaze.Undetermined;
                        RequestNavigationToStep(InstallerSteps.CreateActionFailedStep(), new ErrorCode(e.Status));
                    }
                });
                return;
            }

            lock (this)
            {
                ActionPhaze = ActionPhaze.Undetermined;

                // Apply begins only after a successful plan and uses the handle stored by
                // OnViewLoaded.
                _bootstrapper.Engine.Apply(ViewHandle);
            }
        }

        private void OnApplyBegin(object sender, ApplyBeginEventArgs e)
        {
            // Example: with 2 phases, cache at 100 and execute at 40, the total becomes (100 + 40)
            // / 2 = 70.
            _progressPhazes = e.PhaseCount;

            SetCancelledIfNecessary(e);
        }

        private void OnApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            ExecuteOnUiThread(() =>
            {
                lock (this)
                {
                    // A cancelled run still counts as success when the engine reports failure but
                    // the last MSI package ended with a non-negative status, for instance when the
                    // cancel came after the MSI had finished.
                    var success = !IsFailureStatus(e.Status)
                        || (ActionPhaze == ActionPhaze.Cancelling
                            && _msiPackageStatus is { } msiPackageStatus
                            && !IsFailureStatus(msiPackageStatus));
                    if (!success)
                    {
                        // A failure that happens while cancelling is shown as cancelled, and both
                        // steps receive the engine status as the error code.
                        var step = ActionPhaze == ActionPhaze.Cancelling
                            ? InstallerSteps.CreateActionCancelledStep()
                            : InstallerSteps.CreateActionFailedStep();
                        RequestNavigationToStep(step, new ErrorCode(e.Status));
                    }
                    else
                    {
                        // Any action other than Install leads to the uninstall-success step.
                        RequestNavigationToStep(
                            _bootstrapper.Action == LaunchAction.Install
                                ? InstallerSteps.CreateInstallationSucceededStep()
                                : InstallerSteps.CreateUninstallationSucceededStep());
                    }
                }
            });
        }

        private void OnExecutePackageBegin(object sender, ExecutePackageBeginEventArgs e)
        {
            bool pastPointOfNoReturn;

            lock (this)
            {
                ActionPhaze = ActionPhaze.ProcessingPackage;
                ProcessingPackageName = ResolvePackageName(e.PackageId);

                // The phase setter above leaves Cancelling in place, so a pending cancel is still
                // visible here; only an MSI package that will really execute crosses the point.
                pastPointOfNoReturn = ActionPhaze != ActionPhaze.Cancelling
                    && e.ShouldExecute
                    && IsMsiPackage(e.PackageId);

                // The OR keeps the flag set once any package has crossed the point.
                _pastPointOfNoReturn |= pastPointOfNoReturn;
            }

            // Called after the flag is updated, so a package that just crossed the point is not
            // cancelled.
            SetCancelledIfNecessary(e);

            if (pastPointOfNoReturn)
            {
                // The cancel button is bound to this property, so the change runs on the UI
                // thread.
                ExecuteOnUiThread(() => { IsCancellationAvailable = false; });
            }
        }

        private bool IsMsiPackage(string packageId)
        {
            if (!_bootstrapperAppData.Bundle.Packages.TryGetValue(packageId, out var packageInfo))
                return false;

            return packageInfo.Type == PackageType.Msi;
        }

        private string ResolvePackageName(string packageId)
        {
            if (_bootstrapperAppData.Bundle.Packages.TryGetValue(packageId, out var packageInfo))
                return packageInfo.DisplayName;

            // If the bundle has no data for the id, a related package's name is tried, and then
            // the raw id is used.
            if (_bootstrapper.TryGetRelatedPackageName(packageId, out var relatedPackageName))
                return relatedPackageName;

            return packageId;
        }

        private void OnExecutePackageComplete(object sender, ExecutePackageCompleteEventArgs e)
        {
            lock (this)
            {
                ActionPhaze = ActionPhaze.Undetermined;

                // Only MSI packages record a status, and each one overwrites the status of the
                // previous one.
                if (IsMsiPackage(e.PackageId))
                    _msiPackageStatus = e.Status;
            }
        }

        private void OnPauseAutoUpdateBegin(object sender, PauseAutomaticUpdatesBeginEventArgs e)
        {
            lock (this)
                ActionPhaze = ActionPhaze.PausingAutoUpdate;
        }

        private void OnSystemRestorePointBegin(object sender, SystemRestorePointBeginEventArgs e)
        {
            lock (this)
                ActionPhaze = ActionPhaze.CreatingSystemRestorePoint;
        }

        private void OnCacheAcquireProgress(object sender, CacheAcquireProgressEventArgs e)
        {
            OnCacheProgress(e);
        }

        private void OnCacheContainerOrPayloadVerifyProgress(object sender, CacheContainerOrPayloadVerifyProgressEventArgs e)
        {
            OnCacheProgress(e);
        }

        private void OnCachePayloadExtractProgress(object sender, CachePayloadExtractProgressEventArgs e)
        {
            OnCacheProgress(e);
        }

        private void OnCacheVerifyProgress(object sender, CacheVerifyProgressEventArgs e)
        {
            OnCacheProgress(e);
        }

        private void OnCacheComplete(object sender, CacheCompleteEventArgs e)
        {
            // Forced to 100 so the cache share is full even if the last progress report was lower.
            _cacheProgress = 100;

            RefreshTotalProgress();
        }

        private void OnCacheProgress(CacheProgressBaseEventArgs e)
        {
            _cacheProgress = e.OverallPercentage;

            RefreshTotalProgress();

            SetCancelledIfNecessary(e);
        }

        private void OnExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            _executeProgress = e.OverallPercentage;

            RefreshTotalProgress();

            SetCancelledIfNecessary(e);
        }

        private void RefreshTotalProgress()
        {
            // Integer division truncates, so 99 + 0 over 2 phases shows 49.
            TotalProgress = (_cacheProgress + _executeProgress) / _progressPhazes;
        }

        private void SetCancelledIfNecessary(CancellableHResultEventArgs e)
        {
            lock (this)
            {
                // Assigned on every call, so the event is explicitly not cancelled whenever no
                // cancel is pending or the point of no return has passed.
                e.Cancel = !_pastPointOfNoReturn && ActionPhaze == ActionPhaze.Cancelling;
            }
        }

        private bool IsFailureStatus(int status)
        {
            // Treat as failure only if status is less than 0 (MBA dictates this). Other codes, such as 1602 which
            // is used by MSI standard packages when user cancels, or hex 800704C7 which is returned by
            // standard MSI packages when reboot required (which we still consider a success), don't result failure.
            return status < 0;
        }

        private static void ExecuteOnUiThread(Action worker)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // With no WPF application, or when already on the UI thread, the worker runs inline;
            // otherwise Invoke blocks the engine thread until the UI thread has run it.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                worker();
            }
            else
            {
                dispatcher.Invoke(worker);
            }
        }
    }
}
