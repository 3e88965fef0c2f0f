/*
 * Code-behind for a subscription notification alert control that only loads its XAML content.
 */
using System.Windows.Controls;
namespace TordaRen.App.Views.Subscription;

public partial class SubscriptionNotificationAlertView : UserControl
{
    public SubscriptionNotificationAlertView()
    {
        InitializeComponent();
    }
}
