/*
 * Base for filters that match a single executable. At GetConditions time the stored path is turned
 * into a WFP application ID, which is then compared with the ALE app ID field.
 */
using TordaRen.Common.Network;
using Windows.Win32;

namespace TordaRen.Service.NetworkFiltering.Models.Filters;

internal abstract class AppFilter : Filter
{
    private readonly string _path;

    protected AppFilter(Guid key, Guid layerKey, DisplayData displayData, FilterAction action, FilterFlags flags, byte weight, string path) : base(key, layerKey, displayData, action, flags, weight)
    {
        _path = path;
    }

    public override unsafe FilterCondition[] GetConditions()
    {
        // ThrowIfFailed turns a failing status into an exception, so a path the API rejects fails
        // here, and since the try starts below, nothing is freed in that case.
        NetworkUtils.ThrowIfFailed(PInvoke.FwpmGetAppIdFromFileName0(_path, out var appIdPtr));

        try
        {
            // The blob is copied with ToArray because the native buffer is released in the finally
            // before the returned condition is used.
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
            // FwpmFreeMemory0 takes a void**, so the typed pointer is first copied into a void*
            // local.
            void* ptr = appIdPtr;
            PInvoke.FwpmFreeMemory0(ref ptr);
        }
    }
}
