/*
 * Hosts the markup of the deletion confirmation page with no added behaviour.
 */
using System.Windows.Controls;

namespace TordaRen.App.Views.Settings.ContactUs;

public partial class ContactUsDeletionConfirmedView : UserControl
{
    public ContactUsDeletionConfirmedView() => InitializeComponent();
}
