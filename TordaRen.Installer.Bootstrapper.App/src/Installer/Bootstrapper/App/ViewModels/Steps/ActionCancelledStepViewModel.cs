/*
 * Supplies the localized header and description for the cancelled step. Both are chosen from the
 * bundle's launch action.
 */
using TordaRen.UI.Shared.Localization;

namespace TordaRen.Installer.Bootstrapper.App.ViewModels.Steps;

public sealed class ActionCancelledStepViewModel : NonSuccessActionViewModelBase
{
    public override string Header
    {
        get
        {
            // Install maps to installation keys, and Uninstall and UnsafeUninstall share the
            // uninstallation keys. Any other action, such as Repair, falls back to the generic
            // cancelled keys; Description follows the same mapping.
            return Action switch
            {
                WixToolset.BootstrapperApplicationApi.LaunchAction.Install => LocalizationExtensions.LocalizedKey("installation_cancelled__windows"),
                WixToolset.BootstrapperApplicationApi.LaunchAction.UnsafeUninstall or WixToolset.BootstrapperApplicationApi.LaunchAction.Uninstall => LocalizationExtensions.LocalizedKey("uninstallation_cancelled__windows"),
                _ => LocalizationExtensions.LocalizedKey("action_cancelled__windows")
            };
        }
    }

    public override string Description
    {
        get
        {
            return Action switch
            {
                WixToolset.BootstrapperApplicationApi.LaunchAction.Install => LocalizationExtensions.LocalizedKey("installation_was_cancelled__windows"),
                WixToolset.BootstrapperApplicationApi.LaunchAction.UnsafeUninstall or WixToolset.BootstrapperApplicationApi.LaunchAction.Uninstall => LocalizationExtensions.LocalizedKey("uninstallation_was_cancelled__windows"),
                _ => LocalizationExtensions.LocalizedKey("requested_action_cancelled__windows")
            };
        }
    }
}
