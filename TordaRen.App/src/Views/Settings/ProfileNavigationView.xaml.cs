/*
 * Code-behind for a profile navigation user control that only loads its XAML-defined content.
 */
using System.Windows.Controls;
using TordaRen.App.Controls;

namespace TordaRen.App.Views.Settings;

public partial class ProfileNavigationView : UserControl
{
    public ProfileNavigationView()
    {
        InitializeComponent();
    }
}
