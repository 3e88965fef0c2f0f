/*
 * Closed set of connect choices: the private protected constructor stops other assemblies from
 * adding cases beyond these three.
 */
namespace TordaRen.Contract.Entities.Connection;

public abstract record ConnectParameters
{
    private protected ConnectParameters() { }

    public sealed record Smart : ConnectParameters;

    public sealed record City(string CityCode) : ConnectParameters;

    public sealed record Country(string CountryCode) : ConnectParameters;
}
