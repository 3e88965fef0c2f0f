using TordaRen.App.Controls.Windows;

namespace TordaRen.App.Views;

/// <summary>
/// Interaction logic for CheckIpPopupView.xaml
/// </summary>
public partial class CheckIpPopupView : PopupBase
{
    /// <summary>
    /// Behaviour comes from PopupBase and the XAML; this only loads the markup.
    /// </summary>
    public CheckIpPopupView()
    {
        InitializeComponent();
    }
}
