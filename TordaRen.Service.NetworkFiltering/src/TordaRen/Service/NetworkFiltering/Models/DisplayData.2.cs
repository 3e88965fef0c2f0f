/*
 * Name and optional description for WFP objects; the implicit conversions let a plain string or a
 * (name, description) tuple stand in for it.
 */
using System.Runtime.CompilerServices;

namespace TordaRen.Service.NetworkFiltering.Models;

internal readonly struct DisplayData
{
    public DisplayData(string name, string? description = null)
    {
        Name = name;
        Description = description;
    }

    public string Name { get; }
    /// <summary>
    /// Null unless given, in which case CreateFilter passes a null description pointer.
    /// </summary>
    public string? Description { get; }

    [OverloadResolutionPriority(-1)]
    public static unsafe implicit operator DisplayData(string name)
    {
        return new DisplayData(name);
    }

    public static unsafe implicit operator DisplayData((string name, string? description) tuple)
    {
        return new DisplayData(tuple.name, tuple.description);
    }
}
