using System.Windows.Controls;

namespace TordaRen.App.Views.Map.VpnConnectionPanel.States;

public partial class VpnConnectionStateDisconnectedView : UserControl
{
    public VpnConnectionStateDisconnectedView()
    {
        InitializeComponent();
    }
}
