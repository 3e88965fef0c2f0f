using TordaRen.Contract.Entities.Connection;

namespace TordaRen.Core.Interfaces.VPN;

public record VpnConnectionContext(
    ConnectParameters ConnectParameters,
    bool UsePrivatePool = false
)
{
    /// <summary>
    /// A switch always uses the public pool and records the city and country it leaves.
    /// </summary>
    public sealed record Switch(
        ConnectParameters ConnectParameters,
        string FromCityCode,
        string FromCountryCode
    ) : VpnConnectionContext(ConnectParameters, false);
    
    public string? ActiveServerGateway { get; set; }

    public bool IsReconnect { get; set; }

    public bool IsAutoConnect { get; set; }

    /// <summary>
    /// Set at construction when the context adopts a connection that is already up; false for new,
    /// Switch and pause or resume contexts.
    /// </summary>
    public bool IsAdopted { get; init; }
}

public record PauseResumeVpnConnectionContext(
    ConnectParameters ConnectParameters
) : VpnConnectionContext(ConnectParameters, false);
