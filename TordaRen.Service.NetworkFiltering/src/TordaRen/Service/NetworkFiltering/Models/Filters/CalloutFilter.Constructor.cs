namespace TordaRen.Service.NetworkFiltering.Models.Filters;

internal sealed partial class CalloutFilter
{
    /// <summary>
    /// Hands matching traffic to the callout; with a path, only that application's traffic. A provider context,
    /// when given, is passed to the callout driver with each classification.
    /// </summary>
    public CalloutFilter(Guid key, Guid layerKey, DisplayData displayData, Guid calloutKey, Guid? providerContextKey, string? path, byte weight)
        : base(key, layerKey, displayData, FilterAction.CalloutTerminating,
            providerContextKey is null ? FilterFlags.None : FilterFlags.HasProviderContext, weight)
    {
        CalloutKey = calloutKey;
        ProviderContextKey = providerContextKey;
        _path = path;
    }
}
