/*
 * Holds a filter's name and an optional description, which defaults to null.
 */
namespace TordaRen.Service.NetworkFiltering.Models;

internal readonly struct DisplayData(string name, string? description = null)
{
    public string Name { get; } = name;
    public string? Description { get; } = description;
}
