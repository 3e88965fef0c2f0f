using System.Windows;
using System.Windows.Controls;

namespace TordaRen.Installer.Bootstrapper.App.Views.Steps;

/// <summary>
/// Interaction logic for FirstStepView.xaml
/// </summary>
public partial class FirstStepView : StepViewBase
{
    /// <summary>
    /// Builds the view from its XAML; the language list and its popup are bound to
    /// FirstStepViewModel.
    /// </summary>
    public FirstStepView()
    {
        InitializeComponent();
    }
}
