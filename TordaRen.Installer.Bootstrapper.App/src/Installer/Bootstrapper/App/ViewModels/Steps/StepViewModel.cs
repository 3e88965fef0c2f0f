/*
 * Base view model for one installer wizard step, with default no-op hooks that subclasses
 * override. AttachBootstrapper copies the bootstrapper's launch action. OnViewLoaded stores the
 * view's window handle and then calls OnStepBegin, so a step's work starts only once a handle
 * exists. Steps ask to move to another step by raising NavigateToStepRequested with an optional
 * parameter. Whoever handles that event decides how the switch happens.
 */
using TordaRen.Installer.Bootstrapper.App.Interfaces;
using TordaRen.Installer.Bootstrapper.App.Models;
using TordaRen.Installer.Bootstrapper.App.Navigation;
using TordaRen.Installer.Bootstrapper.App.Services;
using TordaRen.UI.Shared.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.ComponentModel;
using WixToolset.BootstrapperApplicationApi;
using WPFLocalizeExtension.Engine;

namespace TordaRen.Installer.Bootstrapper.App.ViewModels.Steps
{
    public partial class StepViewModel : ObservableObject
    {
        public virtual int ExitCode => 0;

        public virtual string Header => string.Empty;

        public virtual string Description => string.Empty;

        public event EventHandler<NavigateToStepEventArgs> NavigateToStepRequested;

        /// <summary>
        /// Zero until OnViewLoaded runs; the worker step passes it to the engine's Apply call.
        /// </summary>
        protected nint ViewHandle { get; private set; }

        public LaunchAction Action { get; private set; }

        public bool IsCancellationAvailable
        {
            get => _isCancellationAvailable;

            // Written by hand instead of generated, so the change notification is raised
            // explicitly below.
            protected set
            {
                _isCancellationAvailable = value;
                OnPropertyChanged(nameof(IsCancellationAvailable));
            }
        }

        private bool _isCancellationAvailable = true;

        /// <summary>
        /// Header and Description are computed from localized strings and cache nothing, so a
        /// change notification is enough to refresh them after a culture switch.
        /// </summary>
        protected StepViewModel()
        {
            // Re-fire Header/Description whenever the localization settings change (e.g. the active
            // culture) so the UI re-resolves the texts against the new LocalizedStrings.
            LocalizeDictionary.Instance.PropertyChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(Header));
                OnPropertyChanged(nameof(Description));
            };
        }

        /// <summary>
        /// The toolkit generates an ExecutePrimaryActionCommand property from this method; the
        /// secondary action works the same way.
        /// </summary>
        [RelayCommand]
        public virtual void ExecutePrimaryAction() { }

        [RelayCommand]
        public virtual void ExecuteSecondaryAction() { }

        public virtual void AttachBootstrapper(BootstrapperApp bootstrapper)
        {
            Action = bootstrapper.Action;
        }

        public virtual void DetachBootstrapper() { }

        public virtual void OnNavigationActionExecuting(NavigationActionKind actionKind) { }

        public virtual void OnStepBegin() { }

        public virtual void OnNavigationParameterSet(object navigationParameter) { }

        /// <summary>
        /// By default, cancelling exits at once with code 0; steps that run work or carry an error
        /// code override this.
        /// </summary>
        public virtual void HandleCancellation(IExitManager exitManager)
        {
            exitManager.GracefullyExit(0);
        }

        public void OnViewLoaded(nint viewHandle)
        {
            ViewHandle = viewHandle;
            OnStepBegin();
        }

        protected void RequestNavigationToStep(
            InstallerStep step,
            object navigationParameter = null)
        {
            // If no handler is subscribed, the request is dropped and nothing happens.
            NavigateToStepRequested?.Invoke(this, new NavigateToStepEventArgs(step, navigationParameter));
        }
    }
}
