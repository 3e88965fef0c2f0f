/*
 * Describes a server by its location, coordinates, gateways and a privacy flag.
 */
namespace TordaRen.Contract.Entities.Server;

public class VpnServer
{
    public required ConnectionCountry ConnectionCountry { get; init; }

    public Coordinates Coordinates { get; init; }

    public string[] ApiGateways { get; init; }

    public bool IsPrivate { get; init; }

    /// <summary>
    /// Reads through to the city code of ConnectionCountry.
    /// </summary>
    public string CityCode => ConnectionCountry.CityCode;
}
