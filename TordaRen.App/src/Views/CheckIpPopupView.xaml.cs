using TordaRen.App.Controls.Windows;

namespace TordaRen.App.Views;

/// <summary>
/// Interaction logic for CheckIpPopupView.xaml
/// </summary>
public partial class CheckIpPopupView : PopupWindow
{
    /// <summary>
    /// Behaviour comes from PopupWindow and the XAML; this only loads the markup.
    /// </summary>
    public CheckIpPopupView()
    {
        InitializeComponent();
    }
}
