/*
 * A step for an equal or newer installed version. Cancelling exits with this step's ExitCode.
 */
using TordaRen.Installer.Bootstrapper.App.Interfaces;
using TordaRen.UI.Shared.Localization;

namespace TordaRen.Installer.Bootstrapper.App.ViewModels.Steps;

public sealed class DowngradeOrSameVersionDetectedStepViewModel : StepViewModel
{
    public override string Header => $"TordaRen VPN {LocalizationExtensions.LocalizedKey("is_ready_to_use__windows")}";

    public override int ExitCode => 1638;

    public override void HandleCancellation(IExitManager exitManager)
    {
        exitManager.GracefullyExit(this.ExitCode);
    }
}
