using System.Windows.Controls;

namespace TordaRen.App.Views.Map.VpnConnectionPanel.States;

public partial class VpnConnectionStateConnectedView : UserControl
{
    public VpnConnectionStateConnectedView()
    {
        InitializeComponent();
    }
}
