namespace TordaRen.Installer.Bootstrapper.App.Views.Steps;

/// <summary>
/// Interaction logic for ActionCancelledStepView.xaml
/// </summary>
public partial class ActionCancelledStepView : StepViewBase
{
    public ActionCancelledStepView()
    {
        // Shown after the user cancels the action.
        InitializeComponent();
    }
}
