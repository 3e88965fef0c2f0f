using TordaRen.App.Controls.Windows;

namespace TordaRen.App.Views.Resiliency;

public partial class ServiceFailureView : Dialog
{
    public ServiceFailureView()
    {
        InitializeComponent();
    }
}
