/*
 * A base for step views. It points resx localization at this assembly's Resources dictionary and,
 * once the view is loaded, passes the host window handle to its step view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using TordaRen.Installer.Bootstrapper.App.ViewModels;
using TordaRen.Installer.Bootstrapper.App.ViewModels.Steps;
using WPFLocalizeExtension.Providers;

namespace TordaRen.Installer.Bootstrapper.App.Views.Steps;

public abstract class StepViewBase : UserControl
{
    protected StepViewBase()
    {
        ResxLocalizationProvider.SetDefaultAssembly(this, System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);
        ResxLocalizationProvider.SetDefaultDictionary(this, "Resources");
        
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Views whose DataContext is not a StepViewModel skip the handle call.
        if (this.DataContext is not StepViewModel viewModel)
        {
            return;
        }

        var handle = new WindowInteropHelper(Window.GetWindow(this)).Handle;
        viewModel.OnViewLoaded(handle);
    }
}
