/*
 * Hosts the installer's current wizard step and moves between steps. The current step's view model
 * is attached to the bootstrapper and subscribed for navigation requests. NavigateToStep unwires
 * the old step before wiring the new one, so only the current step stays attached. Navigation
 * buttons pass a NavigationActionKind to ExecuteNavigationAction. It first lets the step react,
 * then cancels, moves to the worker step, launches the app or exits. Navigation requests raised by
 * a step off the UI thread are marshalled onto the dispatcher.
 */
using System;
using System.Diagnostics;
using System.IO;
using TordaRen.Installer.Bootstrapper.App.Extensions;
using TordaRen.Installer.Bootstrapper.App.Interfaces;
using TordaRen.Installer.Bootstrapper.App.Models;
using TordaRen.Installer.Bootstrapper.App.Navigation;
using TordaRen.Installer.Bootstrapper.App.ViewModels.Steps;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;
using System.Windows.Threading;
using WixToolset.BootstrapperApplicationApi;

namespace TordaRen.Installer.Bootstrapper.App.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    private readonly BootstrapperApp _bootstrapper;
    private readonly IExitManager _exitManager;
    
    [ObservableProperty]
    public partial InstallerStep CurrentStep { get; private set; }

    public ShellViewModel(InstallerStep initialStep, BootstrapperApp bootstrapper, IExitManager exitManager)
    {
        // The initial step is assigned before it is attached and subscribed, so the constructor
        // wiring matches what NavigateToStep does for later steps.
        this.CurrentStep = initialStep;
        this._bootstrapper = bootstrapper;
        this._exitManager = exitManager;

        this.CurrentStep.ViewModel.AttachBootstrapper(bootstrapper);
        this.CurrentStep.ViewModel.NavigateToStepRequested += this.OnStepRequestedNavigation;
    }

    [RelayCommand]
    private void ExecuteNavigationAction(object actionParameter)
    {
        // A null parameter, or one that is not a NavigationActionKind, is ignored.
        if (actionParameter is not NavigationActionKind navigationAction)
        {
            return;
        }

        // The step hook runs before the shell acts. FirstStepViewModel uses it to save the chosen
        // language on Install, before the step is replaced.
        this.CurrentStep.ViewModel.OnNavigationActionExecuting(navigationAction);
        
        switch (navigationAction)
        {
            case NavigationActionKind.Cancel:
            {
                this.CurrentStep.ViewModel.HandleCancellation(this._exitManager);
                break;
            }

            case NavigationActionKind.Install:
            case NavigationActionKind.Uninstall:
            {
                // Install and Uninstall both lead to the same worker step, and no navigation
                // parameter is passed.
                this.NavigateToStep(InstallerSteps.CreateWorkerStep());
                break;
            }

            case NavigationActionKind.CloseLaunchApp:
            {
                var exeFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TordaRenVPN", "TordaRenVPN.exe");
                try
                {
                    Process.Start(exeFilePath);
                }
                catch (System.ComponentModel.Win32Exception e)
                {
                    // The app may sit elsewhere than the fixed path; the installer still exits gracefully.
                    this._bootstrapper.Engine.TryLog($"Could not launch the app at {exeFilePath}: {e.Message}", LogLevel.Error);
                }
                // The exit code is 0 whether or not the launch succeeded.
                this._exitManager.GracefullyExit(0);
                break;
            }

            case NavigationActionKind.Close:
            {
                // The current step supplies the exit code;
                // DowngradeOrSameVersionDetectedStepViewModel, for example, returns 1638.
                this._exitManager.GracefullyExit(CurrentStep.ViewModel.ExitCode);
                break;
            }
        }
    }

    private void NavigateToStep(InstallerStep step, object navigationParameter = null)
    {
        var currentStepViewModel = this.CurrentStep.ViewModel;
        // The outgoing step is detached and unsubscribed first, so it can no longer request
        // navigation once replaced.
        currentStepViewModel.DetachBootstrapper();
        currentStepViewModel.NavigateToStepRequested -= this.OnStepRequestedNavigation;

        var newStepViewModel = step.ViewModel;
        newStepViewModel.AttachBootstrapper(this._bootstrapper);
        newStepViewModel.NavigateToStepRequested += this.OnStepRequestedNavigation;

        // The parameter is forwarded only when one was given.
        if (navigationParameter != null)
        {
            newStepViewModel.OnNavigationParameterSet(navigationParameter);
        }
        
        // CurrentStep is set last, so the bound view switches only after the new step is fully
        // wired.
        this.CurrentStep = step;
    }

    private void OnStepRequestedNavigation(object sender, NavigateToStepEventArgs e)
    {
        // With no Application, or when already on the UI thread, navigation runs inline.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            this.NavigateToStep(e.Step, e.NavigationParameter);
        }
        else
        {
            // Invoke is synchronous, so the raising thread waits until the step has changed.
            dispatcher.Invoke(() => this.NavigateToStep(e.Step, e.NavigationParameter));
        }
    }
}
