/*
 * Hosts the markup of the split tunneling apps page with no added behaviour.
 */
using System.Windows.Controls;

namespace TordaRen.App.Views.Settings.SplitTunnel;

public partial class SplitTunnelingAppsView : UserControl
{
    public SplitTunnelingAppsView() => InitializeComponent();
}
