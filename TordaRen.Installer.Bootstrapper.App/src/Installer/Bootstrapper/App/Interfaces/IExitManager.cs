namespace TordaRen.Installer.Bootstrapper.App.Interfaces;

public interface IExitManager
{
    /// <summary>
    /// Ends the wizard; the exit code becomes the installer's.
    /// </summary>
    void GracefullyExit(int exitCode);
}
