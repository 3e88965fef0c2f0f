using System;
using TordaRen.Installer.Bootstrapper.App.Models;

namespace TordaRen.Installer.Bootstrapper.App.Navigation;

public sealed class NavigateToStepEventArgs(InstallerStep step, object navigationParameter) : EventArgs
{
    public InstallerStep Step { get; } = step;

    public object NavigationParameter { get; } = navigationParameter;
}
