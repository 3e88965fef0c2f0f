/*
 * An immutable latitude and longitude pair, stored as doubles.
 */
namespace TordaRen.Contract.Entities.Server;

public readonly struct Coordinates
{
    public double Lat { get; init; }

    public double Lon { get; init; }
}
