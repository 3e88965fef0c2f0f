using TordaRen.Installer.Bootstrapper.App.ViewModels.Steps;
using TordaRen.Installer.Bootstrapper.App.Views.Steps;

namespace TordaRen.Installer.Bootstrapper.App.Models;

/// <summary>
/// One wizard step: its view model and the view that shows it, which the shell hosts.
/// </summary>
public sealed class InstallerStep
{
    public InstallerStep(StepViewModel viewModel, StepViewBase view)
    {
        ViewModel = viewModel;
        View = view;
        View.DataContext = viewModel;
    }

    public StepViewModel ViewModel { get; }

    public StepViewBase View { get; }
}
