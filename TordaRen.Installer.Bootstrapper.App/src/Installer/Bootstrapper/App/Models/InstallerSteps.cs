using TordaRen.Installer.Bootstrapper.App.ViewModels.Steps;
using TordaRen.Installer.Bootstrapper.App.Views.Steps;

namespace TordaRen.Installer.Bootstrapper.App.Models;

/// <summary>
/// Creates the wizard's steps. Welcome and confirm-uninstall are the same first step, whose texts and
/// primary action follow the launch action; so are the two succeeded steps.
/// </summary>
public static class InstallerSteps
{
    public static InstallerStep CreateWelcomeStep() => new(new FirstStepViewModel(), new FirstStepView());

    public static InstallerStep CreateConfirmUninstallStep() => new(new FirstStepViewModel(), new FirstStepView());

    public static InstallerStep CreateDowngradeOrSameVersionDetectedStep()
        => new(new DowngradeOrSameVersionDetectedStepViewModel(), new DowngradeOrSameVersionDetectedStepView());

    public static InstallerStep CreateWorkerStep() => new(new WorkerStepViewModel(), new WorkerStepView());

    public static InstallerStep CreateActionCancelledStep() => new(new ActionCancelledStepViewModel(), new ActionCancelledStepView());

    public static InstallerStep CreateActionFailedStep() => new(new ActionFailedStepViewModel(), new ActionFailedStepView());

    public static InstallerStep CreateInstallationSucceededStep() => new(new ActionSucceededStepViewModel(), new ActionSucceededStepView());

    public static InstallerStep CreateUninstallationSucceededStep() => new(new ActionSucceededStepViewModel(), new ActionSucceededStepView());
}
