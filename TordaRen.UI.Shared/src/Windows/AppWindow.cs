using System.Windows;

namespace TordaRen.UI.Shared.Windows;

/// <summary>
/// The top-level window the app, the installer and the update stub share.
/// </summary>
public class AppWindow : Window
{
    public AppWindow()
    {
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    /// <summary>
    /// Shows the window, restores it when minimized and brings it to the front.
    /// </summary>
    public void ShowActiveWindow()
    {
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
    }
}
