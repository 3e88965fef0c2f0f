/*
 * User control exposing a bindable IsInTray flag, false by default.
 */
using System.Windows;
using System.Windows.Controls;

namespace TordaRen.App.Views;

/// <summary>
/// Interaction logic for VpnConnectionView.xaml
/// </summary>
public partial class VpnConnectionView : UserControl
{
    public static readonly DependencyProperty IsInTrayProperty =
         DependencyProperty.Register(nameof(IsInTray), typeof(bool), typeof(VpnConnectionView));

    public bool IsInTray
    {
        get => (bool)GetValue(IsInTrayProperty);
        set => SetValue(IsInTrayProperty, value);
    }

    public VpnConnectionView()
    {
        InitializeComponent();
    }
}
