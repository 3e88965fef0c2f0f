/*
 * Code-behind for the success step view; StepViewBase supplies the localization setup and load
 * handling.
 */
using System.Windows;
using System.Windows.Controls;

namespace TordaRen.Installer.Bootstrapper.App.Views.Steps;

/// <summary>
/// Interaction logic for ActionSucceededStepView.xaml
/// </summary>
public partial class ActionSucceededStepView : StepViewBase
{
    public ActionSucceededStepView()
    {
        InitializeComponent();
    }
}
