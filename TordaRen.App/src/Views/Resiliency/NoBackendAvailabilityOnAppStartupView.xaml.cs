using TordaRen.App.Controls.Windows;

namespace TordaRen.App.Views.Resiliency;

public partial class NoBackendAvailabilityOnAppStartupView : PopupWindow
{
    public NoBackendAvailabilityOnAppStartupView()
    {
        InitializeComponent();
    }
}
