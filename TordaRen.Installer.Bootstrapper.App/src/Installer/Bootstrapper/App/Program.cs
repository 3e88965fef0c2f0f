namespace TordaRen.Installer.Bootstrapper.App;

/// <summary>
/// Program entry class.
/// </summary>
internal class Program
{
    /// <summary>
    /// Entry point
    /// </summary>
    /// <param name="args">Command line arguments.</param>
    private static void Main(string[] args)
    {
        // The managed bootstrapper host drives the engine; all work happens in
        // BootstrapperApp.Run.
        WixToolset.BootstrapperApplicationApi.ManagedBootstrapperApplication.Run(new BootstrapperApp());
    }
}
