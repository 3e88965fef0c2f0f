/*
 * Login user control whose constructor only builds its XAML-declared layout, with no other logic.
 */
namespace TordaRen.App.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }
}
