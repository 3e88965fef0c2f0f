/*
 * Filter carrying a callout key and an optional provider context key. Its only possible condition
 * is an app-ID match on _path.
 */
using TordaRen.Common.Network;
using Windows.Win32;

namespace TordaRen.Service.NetworkFiltering.Models.Filters;

internal sealed partial class CalloutFilter : Filter
{
    public Guid CalloutKey { get; }
    public Guid? ProviderContextKey { get; }
    private readonly string? _path;

    public override unsafe FilterCondition[] GetConditions()
    {
        // With no path the filter gets no conditions and so matches all traffic at its layer.
        if(_path == null)
        {
            return [];
        }

        NetworkUtils.ThrowIfFailed(PInvoke.FwpmGetAppIdFromFileName0(_path, out var appIdPtr));

        try
        {
            // Same conversion as AppFilter: the native blob is copied before the finally frees it.
            var appIdSpan = new ReadOnlySpan<byte>(appIdPtr->data, (int)appIdPtr->size);
            return
            [
                new FilterCondition(
                        fieldKey: PInvoke.FWPM_CONDITION_ALE_APP_ID,
                        matchType: MatchType.Equal,
                        conditionValue: new ConditionValue(DataType.ByteBlob, appIdSpan.ToArray()))
            ];
        }
        finally
        {
            void* ptr = appIdPtr;
            PInvoke.FwpmFreeMemory0(ref ptr);
        }
    }
}
