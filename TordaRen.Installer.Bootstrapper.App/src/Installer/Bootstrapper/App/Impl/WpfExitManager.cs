using System.Windows;
using TordaRen.Installer.Bootstrapper.App.Interfaces;

namespace TordaRen.Installer.Bootstrapper.App.Impl;

/// <summary>
/// Shuts the WPF application down with the exit code, which App.Run returns to BootstrapperApp.
/// </summary>
public sealed class WpfExitManager : IExitManager
{
    public void GracefullyExit(int exitCode)
    {
        var application = Application.Current;
        application?.Dispatcher.Invoke(() => application.Shutdown(exitCode));
    }
}
