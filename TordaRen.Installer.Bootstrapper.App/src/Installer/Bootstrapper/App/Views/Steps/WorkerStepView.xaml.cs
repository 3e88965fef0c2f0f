using System.Windows;
using System.Windows.Controls;

namespace TordaRen.Installer.Bootstrapper.App.Views.Steps;

/// <summary>
/// Interaction logic for WorkerStepView.xaml
/// </summary>
public partial class WorkerStepView : StepViewBase
{
    /// <summary>
    /// Builds the view from its XAML; it is the step shown while install or uninstall runs.
    /// </summary>
    public WorkerStepView()
    {
        InitializeComponent();
    }
}
