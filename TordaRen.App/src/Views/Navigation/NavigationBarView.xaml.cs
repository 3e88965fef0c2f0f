using System.Windows.Controls;

namespace TordaRen.App.Views.Navigation;

public partial class NavigationBarView : UserControl
{
    public NavigationBarView()
    {
        InitializeComponent();
    }
}
