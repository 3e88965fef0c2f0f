/*
 * Installer shell window: points resource lookup at this assembly's Resources before building the
 * XAML, binds the view model, and turns every close request into a Cancel navigation.
 */
using TordaRen.Installer.Bootstrapper.App.ViewModels;
using TordaRen.UI.Shared.Windows;
using System.ComponentModel;
using System.Reflection;

namespace TordaRen.Installer.Bootstrapper.App.Views;

/// <summary>
/// Interaction logic for ShellView.xaml
/// </summary>
public partial class ShellView : AppWindow
{
    public ShellView(ShellViewModel vm)
    {
        // Set before InitializeComponent so bindings built from XAML resolve against these
        // defaults.
        WPFLocalizeExtension.Providers.ResxLocalizationProvider.SetDefaultAssembly(this, Assembly.GetExecutingAssembly().GetName().Name);
        WPFLocalizeExtension.Providers.ResxLocalizationProvider.SetDefaultDictionary(this, "Resources");
        InitializeComponent();
        DataContext = vm;
    }

    private void OnWindowClosing(object sender, CancelEventArgs e)
    {
        ((ShellViewModel)DataContext).ExecuteNavigationActionCommand.Execute(Navigation.NavigationActionKind.Cancel);
        e.Cancel = true;
    }
}
