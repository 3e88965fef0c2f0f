using System.Windows.Controls;

namespace TordaRen.App.Views.Settings.AutoConnect;

public partial class AutoConnectSettingsView : UserControl
{
    public AutoConnectSettingsView()
    {
        InitializeComponent();
    }
}
