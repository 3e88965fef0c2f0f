/*
 * Loads the XAML markup of the subscription VPN connection state view.
 */
using System.Windows.Controls;

namespace TordaRen.App.Views.Map.VpnConnectionPanel.States;

public partial class VpnConnectionStateSubscriptionView : UserControl
{
    public VpnConnectionStateSubscriptionView()
    {
        InitializeComponent();
    }
}
