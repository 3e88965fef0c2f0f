/*
 * Code-behind for an offline status user control that only loads its XAML.
 */
using System.Windows.Controls;
namespace TordaRen.App.Views.VpnConnectionStatusBar.States;

public partial class OfflineStatusView : UserControl
{
    public OfflineStatusView()
    {
        InitializeComponent();
    }
}
