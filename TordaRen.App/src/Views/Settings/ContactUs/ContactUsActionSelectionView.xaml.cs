/*
 * Hosts the markup of the contact action selection page with no added behaviour.
 */
using System.Windows.Controls;

namespace TordaRen.App.Views.Settings.ContactUs;

public partial class ContactUsActionSelectionView : UserControl
{
    public ContactUsActionSelectionView() => InitializeComponent();
}
