/*
 * Code-behind for a login user control that only builds its XAML-defined content.
 */
using System.Windows.Controls;
namespace TordaRen.App.Views.Settings;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }
}
