/*
 * Dialog subclass with no logic of its own; construction only loads its XAML-declared content.
 */
using TordaRen.App.Controls.Windows;

namespace TordaRen.App.Views.Subscription;

public partial class NoSubscriptionDialogView : Dialog
{
    public NoSubscriptionDialogView()
    {
        InitializeComponent();
    }
}
