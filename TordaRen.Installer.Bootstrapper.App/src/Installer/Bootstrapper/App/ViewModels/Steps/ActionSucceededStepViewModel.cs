/*
 * Builds the success header from the launch action, inserting the product name into localized
 * text.
 */
using TordaRen.UI.Shared.Localization;

namespace TordaRen.Installer.Bootstrapper.App.ViewModels.Steps;

public sealed class ActionSucceededStepViewModel : StepViewModel
{
    public override string Header
    {
        get
        {
            switch (Action)
            {
                case WixToolset.BootstrapperApplicationApi.LaunchAction.Install:
                    return $"TordaRen VPN {LocalizationExtensions.LocalizedKey("is_ready_to_use__windows")}";
                case WixToolset.BootstrapperApplicationApi.LaunchAction.UnsafeUninstall:
                case WixToolset.BootstrapperApplicationApi.LaunchAction.Uninstall:
                    // The localized string serves as a format string, and the product name fills
                    // its placeholder.
                    return string.Format(LocalizationExtensions.LocalizedKey("has_been_removed__windows"), "TordaRen VPN");
                default:
                    return LocalizationExtensions.LocalizedKey("action_completed__windows");
            }
        }
    }
}
