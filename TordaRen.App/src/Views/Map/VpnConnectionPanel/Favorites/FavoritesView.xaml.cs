using System.Windows.Controls;

namespace TordaRen.App.Views.Map.VpnConnectionPanel.Favorites;

public partial class FavoritesView : UserControl
{
    public FavoritesView()
    {
        InitializeComponent();
    }
}
