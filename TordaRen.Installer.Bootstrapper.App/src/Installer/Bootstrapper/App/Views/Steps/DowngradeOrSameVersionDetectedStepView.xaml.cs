/*
 * Code-behind for the downgrade or same-version view; StepViewBase supplies the localization setup
 * and load handling.
 */
using System.Windows;
using System.Windows.Controls;

namespace TordaRen.Installer.Bootstrapper.App.Views.Steps;

/// <summary>
/// Interaction logic for DowngradeOrSameVersionDetectedStepView.xaml
/// </summary>
public partial class DowngradeOrSameVersionDetectedStepView : StepViewBase
{
    public DowngradeOrSameVersionDetectedStepView()
    {
        InitializeComponent();
    }
}
