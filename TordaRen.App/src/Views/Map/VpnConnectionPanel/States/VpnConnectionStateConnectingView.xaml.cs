using System.Windows.Controls;

namespace TordaRen.App.Views.Map.VpnConnectionPanel.States;

public partial class VpnConnectionStateConnectingView : UserControl
{
    public VpnConnectionStateConnectingView()
    {
        InitializeComponent();
    }
}
