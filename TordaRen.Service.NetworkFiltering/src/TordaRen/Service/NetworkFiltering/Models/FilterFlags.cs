using System;

namespace TordaRen.Service.NetworkFiltering.Models;

/// <summary>
/// Values are native WFP filter flags and can be combined.
/// </summary>
[Flags]
enum FilterFlags : uint
{
    None = 0,

    /// <summary>
    /// Clears the action right of the filter.
    /// </summary>
    ClearActionRight = 0x00000008,

    /// <summary>
    /// The filter is indexed to speed up lookups.
    /// </summary>
    Indexed = 0x00000040,

    /// <summary>
    /// FWPM_FILTER0.providerContextKey identifies context associated with the filter's provider.
    /// </summary>
    HasProviderContext = 0x00000004
}
