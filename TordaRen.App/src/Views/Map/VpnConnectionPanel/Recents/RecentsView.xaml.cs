using System.Windows.Controls;

namespace TordaRen.App.Views.Map.VpnConnectionPanel.Recents;

public partial class RecentsView : UserControl
{
    public RecentsView()
    {
        InitializeComponent();
    }
}
