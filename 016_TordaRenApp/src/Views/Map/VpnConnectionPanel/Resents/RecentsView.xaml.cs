using System.Windows.Controls;

namespace TordaRen.App.Views.Map.VpnConnectionPanel.Resents;

public partial class RecentsView : UserControl
{
    public RecentsView()
    {
        InitializeComponent();
    }
}
