using System.Windows.Controls;

namespace TordaRen.App.Views.Settings.AutoConnect.ServerSelector;

public partial class ServerSelectorView : UserControl
{
    public ServerSelectorView()
    {
        InitializeComponent();
    }
}
