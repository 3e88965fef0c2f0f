using System.Windows.Controls;

namespace TordaRen.App.Views.Map.VpnConnectionPanel.States;

public partial class VpnConnectionStateGettingCredentialsView : UserControl
{
    public VpnConnectionStateGettingCredentialsView()
    {
        InitializeComponent();
    }
}
