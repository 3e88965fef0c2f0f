namespace TordaRen.Installer.Bootstrapper.App.Models;

/// <summary>
/// What the worker step shows the engine doing.
/// </summary>
public enum ActionPhaze
{
    Undetermined,
    Planning,
    ProcessingPackage,
    PausingAutoUpdate,
    CreatingSystemRestorePoint,
    Cancelling,
}
