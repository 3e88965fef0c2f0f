/*
 * Hosts the markup of the profile overview page with no added behaviour.
 */
using System.Windows;
using System.Windows.Controls;

namespace TordaRen.App.Views.Settings.Profile;

public partial class ProfileOverviewView
{
    public ProfileOverviewView() => InitializeComponent();
}
