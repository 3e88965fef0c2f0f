using System.Windows;

namespace TordaRen.Installer.Bootstrapper.App;

/// <summary>
/// Application class for WPF application.
/// </summary>
public partial class App : Application
{
}
