/*
 * Loads the XAML markup of the unauthorized VPN connection state view.
 */
using System.Windows.Controls;

namespace TordaRen.App.Views.Map.VpnConnectionPanel.States;

public partial class VpnConnectionStateUnauthorizedView : UserControl
{
    public VpnConnectionStateUnauthorizedView()
    {
        InitializeComponent();
    }
}
