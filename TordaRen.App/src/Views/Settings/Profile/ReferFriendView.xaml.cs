/*
 * Hosts the markup of the refer-a-friend page with no added behaviour.
 */
using System.Windows;
using System.Windows.Controls;

namespace TordaRen.App.Views.Settings.Profile;

public partial class ReferFriendView
{
    public ReferFriendView() => InitializeComponent();
}
