namespace TordaRen.Infrastructure.Services.Resiliency;

public partial class BackgroundProcessManager
{
    /// <summary>
    /// Set once shutdown has asked the service to stop.
    /// </summary>
    public bool IsBackgroundProcessesClosing { get; private set; }
}
