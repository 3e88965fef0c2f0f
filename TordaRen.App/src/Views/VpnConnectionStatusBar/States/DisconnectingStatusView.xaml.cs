/*
 * Another stateless status-bar user control; it adds no behavior beyond building its XAML-declared
 * visual tree on construction.
 */
using System.Windows.Controls;

namespace TordaRen.App.Views.VpnConnectionStatusBar.States;

public partial class DisconnectingStatusView : UserControl
{
    public DisconnectingStatusView()
    {
        InitializeComponent();
    }
}
