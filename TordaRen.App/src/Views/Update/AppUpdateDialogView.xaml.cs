/*
 * Code-behind for an update dialog window that only loads its XAML.
 */
using TordaRen.App.Controls.Windows;

namespace TordaRen.App.Views.Update;

public partial class AppUpdateDialogView : ModalWindowBase
{
    public AppUpdateDialogView()
    {
        InitializeComponent();
    }
}
