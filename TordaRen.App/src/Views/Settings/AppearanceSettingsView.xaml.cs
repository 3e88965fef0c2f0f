/*
 * Code-behind for an appearance settings user control that only loads its XAML content.
 */
using System.Windows.Controls;
namespace TordaRen.App.Views.Settings;

public partial class AppearanceSettingsView : UserControl
{
    public AppearanceSettingsView()
    {
        InitializeComponent();
    }
}
