using System.Windows.Controls;

namespace TordaRen.App.Views.Map.VpnConnectionPanel;

public partial class VpnConnectionPanelView : UserControl
{
    public VpnConnectionPanelView()
    {
        InitializeComponent();
    }
}
