/*
 * VPN connection status bar whose IsInTray dependency property, false by default, can be set or
 * bound from XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace TordaRen.App.Views.VpnConnectionStatusBar;

public partial class VpnConnectionStatusBarView : UserControl
{
    /// <summary>
    /// Registered without metadata, so its default is false.
    /// </summary>
    public static readonly DependencyProperty IsInTrayProperty = DependencyProperty.Register(
        nameof(IsInTray), typeof(bool), typeof(VpnConnectionStatusBarView));
    public bool IsInTray
    {
        get => (bool)GetValue(IsInTrayProperty);
        set => SetValue(IsInTrayProperty, value);
    }
    public VpnConnectionStatusBarView()
    {
        InitializeComponent();
    }

}
