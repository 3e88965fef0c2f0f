/*
 * Main window that hides instead of closing. When a ShellViewModel becomes its DataContext, it
 * gives the view model a callback that shows, un-minimizes and activates the window on the UI
 * thread.
 */
using TordaRen.App.ViewModels;
using TordaRen.UI.Shared.Windows;
using System.ComponentModel;
using System.Reflection;
using System.Windows;

namespace TordaRen.App.Views;

/// <summary>
/// Interaction logic for ShellView.xaml
/// </summary>
public partial class ShellView : AppWindow
{
    private bool _isClosed;

    public ShellView()
    {
        string assemblyName = Assembly.GetExecutingAssembly().GetName().Name!;
        
        // Set before InitializeComponent so lookups in the markup resolve against this assembly's
        // Resources dictionary.
        WPFLocalizeExtension.Providers.ResxLocalizationProvider.SetDefaultAssembly(this, assemblyName);
        WPFLocalizeExtension.Providers.ResxLocalizationProvider.SetDefaultDictionary(this, "Resources");

        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
        // Every close request is cancelled and the window is hidden instead.
        Closing += Close;
        // After Closed, ShowActiveWindow does nothing, because WPF cannot show a window again once
        // it has closed.
        Closed += (_, _) => _isClosed = true;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is ShellViewModel vm)
        {
            vm.ShowShellRequested = ShowActiveWindow;
        }
    }

    private void Close(object? sender, CancelEventArgs e)
    {
        e.Cancel = true;
        this.Hide();
    }

    private new void ShowActiveWindow()
    {
        // Invoke marshals calls from any thread and blocks until the window has been restored.
        this.Dispatcher.Invoke(() =>
        {
            if (_isClosed)
                return;

            this.Show();
            
            if (this.WindowState == WindowState.Minimized)
            {
                this.WindowState = WindowState.Normal;
            }

            this.Activate();
        });
    }
}
