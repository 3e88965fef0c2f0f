namespace TordaRen.Installer.Bootstrapper.App.Navigation;

/// <summary>
/// The wizard's buttons.
/// </summary>
public enum NavigationActionKind
{
    Cancel,
    Install,
    Uninstall,
    CloseLaunchApp,
    Close,
}
