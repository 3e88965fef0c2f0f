using System.Windows.Controls;

namespace TordaRen.App.Views.Onboarding;

public partial class OnboardingView : UserControl
{
    public OnboardingView()
    {
        InitializeComponent();
    }
}
