/*
 * Names a server's country and city, each with a code, and all four must be set at initialization.
 */
namespace TordaRen.Contract.Entities.Server;

public sealed class ConnectionCountry
{
    public required string Country { get; init; }

    public required string CountryCode { get; init; }

    public required string City { get; init; }

    public required string CityCode { get; init; }
}
