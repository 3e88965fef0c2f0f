/*
 * A failure step that keeps the attached bootstrapper so the user can open the bundle's log file.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.Input;
using WixToolset.BootstrapperApplicationApi;

namespace TordaRen.Installer.Bootstrapper.App.ViewModels.Steps;

public sealed partial class ActionFailedStepViewModel : NonSuccessActionViewModelBase
{
    private BootstrapperApp _bootstrapper;

    public override void AttachBootstrapper(BootstrapperApp bootstrapper)
    {
        // Stored before the base attach. OpenLogFile reads the engine from this field, so it needs
        // attach to have run.
        _bootstrapper = bootstrapper;
        base.AttachBootstrapper(bootstrapper);
    }

    [RelayCommand]
    private void OpenLogFile()
    {
        // Shell execution with the "open" verb hands the log path to its registered handler.
        Process.Start(new ProcessStartInfo
        {
            FileName = _bootstrapper.Engine.GetVariableString("WixBundleLog"),
            UseShellExecute = true,
            Verb = "open",
        });
    }
}
