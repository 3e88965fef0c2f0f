using System.Windows;
using System.Windows.Controls;

namespace TordaRen.Installer.Bootstrapper.App.Views.Steps;

/// <summary>
/// Interaction logic for ActionFailedStepView.xaml
/// </summary>
public partial class ActionFailedStepView : StepViewBase
{
    /// <summary>
    /// Builds the view from its XAML; the view model arrives through DataContext and OnLoaded in
    /// StepViewBase passes it the window handle.
    /// </summary>
    public ActionFailedStepView()
    {
        InitializeComponent();
    }
}
