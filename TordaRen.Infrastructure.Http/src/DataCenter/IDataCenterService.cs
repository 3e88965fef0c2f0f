namespace TordaRen.Infrastructure.Http.DataCenter;

/// <summary>
/// The backend's API gateways and the one requests currently go through.
/// </summary>
public interface IDataCenterService
{
    event EventHandler? GatewaysFetched;
    event EventHandler? CurrentGatewayChanged;

    string[] AllGateways { get; }

    string CurrentGateway { get; }

    Uri AnycastBaseUri { get; }

    Task ReloadAvailableGatewaysAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns true when the list is exhausted and the current gateway went back to the first one.
    /// </summary>
    bool MoveToNextGateway();
}
