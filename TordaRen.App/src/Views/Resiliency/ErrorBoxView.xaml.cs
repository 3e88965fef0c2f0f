using TordaRen.App.Controls.Windows;

namespace TordaRen.App.Views.Resiliency;

public partial class ErrorBoxView : Dialog
{
    public ErrorBoxView()
    {
        InitializeComponent();
    }
}
