/*
 * Hosts the markup of the split tunneling settings page without added behaviour.
 */
using System.Windows;
using System.Windows.Controls;

namespace TordaRen.App.Views.Settings.SplitTunnel;

public partial class SplitTunnelingSettingsView : UserControl
{
    public SplitTunnelingSettingsView() => InitializeComponent();
}
