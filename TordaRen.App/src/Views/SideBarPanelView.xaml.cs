using System.Windows.Controls;

namespace TordaRen.App.Views;

/// <summary>
/// Interaction logic for SideBarPanelView.xaml
/// </summary>
public partial class SideBarPanelView : UserControl
{
    public SideBarPanelView()
    {
        // Only loads the XAML; the panel has no code-behind logic.
        InitializeComponent();
    }
}
