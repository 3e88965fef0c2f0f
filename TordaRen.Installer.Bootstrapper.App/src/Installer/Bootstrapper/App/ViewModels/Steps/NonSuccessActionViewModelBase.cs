/*
 * Base for steps shown after a failed or cancelled action: it keeps the ErrorCode received on
 * navigation and uses its value both as the exit code and when the user cancels.
 */
using TordaRen.Installer.Bootstrapper.App.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TordaRen.Installer.Bootstrapper.App.ViewModels.Steps
{
    public abstract partial class NonSuccessActionViewModelBase : StepViewModel
    {
        [ObservableProperty] public partial ErrorCode ErrorCode { get; private set; }

        public override int ExitCode => ErrorCode.Value;

        public override void OnNavigationParameterSet(object navigationParameter)
        {
            // The navigation parameter must be an ErrorCode, because this is a direct cast.
            ErrorCode = (ErrorCode)navigationParameter;
        }

        public sealed override void HandleCancellation(Interfaces.IExitManager exitManager)
        {
            exitManager.GracefullyExit(ErrorCode.Value);
        }
    }
}
