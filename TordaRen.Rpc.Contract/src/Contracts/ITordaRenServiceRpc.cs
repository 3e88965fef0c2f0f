namespace TordaRen.Rpc.Contracts;

/// <summary>
/// The service process itself: readiness, stop, start type and the update it runs.
/// </summary>
public interface ITordaRenServiceRpc
{
    Task WaitUntilReadyForConnect(CancellationToken cancellationToken);
    Task<bool> IsServiceReady(CancellationToken cancellationToken = default);
    Task StopService(CancellationToken cancellationToken = default);
    Task SetServiceStartType(bool autoStart, CancellationToken cancellationToken);
    Task StartUpdate(string installerPath, string expectedSha512, CancellationToken cancellationToken);
}
