namespace TordaRen.Service.Features.ServiceSettings;

public interface IHostingSettingsService
{
    /// <summary>
    /// Reports whether the service is ready to take requests.
    /// </summary>
    Task<bool> IsServiceReady(CancellationToken cancellationToken);

    Task StopService(CancellationToken cancellationToken);

    Task SetServiceStartType(bool autoStart, CancellationToken cancellationToken);
}
