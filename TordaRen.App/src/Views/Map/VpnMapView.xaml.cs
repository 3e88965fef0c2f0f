using System.Windows.Controls;

namespace TordaRen.App.Views.Map;

public partial class VpnMapView : UserControl
{
    public VpnMapView()
    {
        InitializeComponent();
    }
}
