/*
 * Stateless user control for the connection status bar; its constructor only builds the visual
 * tree declared in XAML.
 */
using System.Windows.Controls;

namespace TordaRen.App.Views.VpnConnectionStatusBar.States;

public partial class CancellingConnectionStatusView : UserControl
{
    public CancellingConnectionStatusView()
    {
        InitializeComponent();
    }
}
