/*
 * Connected-state view whose IP address text box selects its full text on double-click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TordaRen.App.Views.VpnConnectionStatusBar.States;
public partial class ConnectedStatusView : UserControl
{
    public ConnectedStatusView()
    {
        InitializeComponent();
    }
    private void IpAddressTextBox_OnPreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TextBox textBox)
            return;

        // Selecting all and marking the event handled stops the text box's own double-click
        // handling from reducing the selection to a single word.
        textBox.SelectAll();
        e.Handled = true;
    }
}
