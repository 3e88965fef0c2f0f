/*
 * Wraps the Windows Filtering Platform management API in two engine sessions: a dynamic one, whose
 * objects WFP deletes when the session closes, and a permanent one, whose objects carry persistent
 * flags and survive restarts. The constructor opens both sessions and then adds a provider and a
 * sublayer for each. The dynamic pair gets fresh random keys on every instance, while the
 * permanent pair uses the fixed BuildConfig keys and tolerates already existing. Each later call
 * picks its session, provider and sublayer from its persistent argument, and Dispose closes both
 * sessions, which drops the dynamic objects.
 */
using System;
using System.Runtime.InteropServices;
using TordaRen.Build.Variables;
using TordaRen.Common.Network;
using TordaRen.Service.NetworkFiltering.Interop;
using TordaRen.Service.NetworkFiltering.Models;
using TordaRen.Service.NetworkFiltering.Models.Filters;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Windows.Win32.System.Rpc;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;

namespace TordaRen.Service.NetworkFiltering.Engine;

internal sealed class FilterEngine : IFilterEngine, IDisposable
{
    /// <summary>
    /// Objects added through this session disappear when Dispose closes it.
    /// </summary>
    readonly SafeHandle _dynamicSessionHandle;
    readonly SafeHandle _permanentSessionHandle;

    /// <summary>
    /// Random per instance and set by the constructor; callouts, dynamic filters and non-persistent
    /// provider contexts are attached to it.
    /// </summary>
    readonly Guid _dynamicProviderKey;
    readonly Guid _dynamicSublayerKey;

    public unsafe FilterEngine()
    {
        // Returns an owned engine handle; as a static local it captures no instance state, so it
        // can run before any field is set.
        static SafeHandle OpenSession(bool dynamic)
        {
            var session = new FWPM_SESSION0
            {
                // FWPM_SESSION_FLAG_DYNAMIC
                flags = dynamic ? 1u : 0u
            };

            // RPC_C_AUTHN_WINNT
            const uint authnService = 10;

            // A null server name opens the engine on the local machine.
            var winError = PInvoke.FwpmEngineOpen0(
                authnService,
                null,
                session,
                out var session0SafeHandle);

            NetworkUtils.ThrowIfFailed(winError);

            return session0SafeHandle;
        }

        Guid CreateProvider(bool dynamic)
        {
            // Pins the concatenated name so the pointer stored in displayData stays valid during
            // FwpmProviderAdd0.
            fixed(char* namePtr = "TordaRen VPN " + (dynamic ? "Dynamic" : "Permanent") + " Provider")
            {
                var provider = new FWPM_PROVIDER0
                {
                    displayData = new FWPM_DISPLAY_DATA0 { name = namePtr },
                    // FWPM_PROVIDER_FLAG_PERSISTENT
                    flags = !dynamic ? 1u : 0u,
                    providerKey = dynamic ? Guid.NewGuid() : BuildConfig.PermanentProviderGuid
                };

                var winError = PInvoke.FwpmProviderAdd0(
                    dynamic ? _dynamicSessionHandle : _permanentSessionHandle,
                    in provider,
                    default(PSECURITY_DESCRIPTOR));

                // The permanent provider may remain from a previous session
                if(winError != 0u
                    && !dynamic
                    && winError != (uint)HRESULT.FWP_E_ALREADY_EXISTS)
                {
                    NetworkUtils.ThrowIfFailed(winError);
                }

                // For the dynamic provider this is the random key the constructor stores; the
                // permanent call's result is discarded because BuildConfig.PermanentProviderGuid
                // is used directly elsewhere.
                return provider.providerKey;
            }
        }

        Guid CreateSublayer(bool dynamic)
        {
            // Reads _dynamicProviderKey, so the dynamic provider must already exist when this
            // runs; the local copy is there so its address can go into the struct.
            var providerKey = dynamic ? _dynamicProviderKey : BuildConfig.PermanentProviderGuid;

            fixed(char* namePtr = "TordaRen VPN " + (dynamic ? "Dynamic" : "Permanent") + " Sublayer")
            {
                // Weight 1001 against 1000 ranks the dynamic sublayer ahead of the permanent one
                // when WFP orders sublayers, higher weight first.
                var sublayer = new FWPM_SUBLAYER0
                {
                    providerKey = &providerKey,
                    displayData = new FWPM_DISPLAY_DATA0 { name = namePtr },
                    weight = dynamic ? (ushort)1001 : (ushort)1000,
                    subLayerKey = dynamic ? Guid.NewGuid() : BuildConfig.PermanentSublayerGuid,
                    // FWPM_SUBLAYER_FLAG_PERSISTENT
                    flags = !dynamic ? 1u : 0u
                };

                var winError = PInvoke.FwpmSubLayerAdd0(
                    dynamic ? _dynamicSessionHandle : _permanentSessionHandle,
                    in sublayer,
                    default(PSECURITY_DESCRIPTOR));

                // The permanent sublayer may remain from a previous session
                if(winError != 0u
                    && !dynamic
                    && winError != (uint)HRESULT.FWP_E_ALREADY_EXISTS)
                {
                    NetworkUtils.ThrowIfFailed(winError);
                }

                return sublayer.subLayerKey;
            }
        }

        // Order matters: the sessions come first because the provider and sublayer adds use them,
        // and the providers come next because each sublayer names its provider key.
        _dynamicSessionHandle = OpenSession(dynamic: true);
        _permanentSessionHandle = OpenSession(dynamic: false);

        _dynamicProviderKey = CreateProvider(dynamic: true);
        CreateProvider(dynamic: false);

        _dynamicSublayerKey = CreateSublayer(dynamic: true);
        CreateSublayer(dynamic: false);
    }

    /// <summary>
    /// Deletes each key through the permanent session and skips FWP_E_FILTER_NOT_FOUND, so deleting
    /// twice, or deleting a key never added, is harmless. Any other result goes to ThrowIfFailed,
    /// and if that throws, the remaining keys are not attempted.
    /// </summary>
    public void DeleteFiltersIfExist(ReadOnlySpan<Guid> filterKeys)
    {
        foreach(var filterKey in filterKeys)
        {
            var winError = PInvoke.FwpmFilterDeleteByKey0(
                _permanentSessionHandle,
                in filterKey);

            if(winError != (uint)HRESULT.FWP_E_FILTER_NOT_FOUND)
            {
                NetworkUtils.ThrowIfFailed(winError);
            }
        }
    }

    /// <summary>
    /// Adds a callout under the dynamic provider through the dynamic session, so it lives until
    /// Dispose. FWP_E_ALREADY_EXISTS is ignored, which makes repeat calls with the same key
    /// harmless, and the runtime id WFP returns is not kept.
    /// </summary>
    public unsafe void EnsureCalloutRegistered(Guid calloutKey, Guid applicableLayerKey, DisplayData displayData)
    {
        fixed(char* namePtr = displayData.Name)
        {
            var providerKey = _dynamicProviderKey;

            var calloutDescription = new FWPM_CALLOUT0()
            {
                calloutKey = calloutKey,
                displayData = new FWPM_DISPLAY_DATA0() { name = namePtr },
                applicableLayer = applicableLayerKey,
                flags = 0u,
                providerKey = &providerKey
            };

            uint id;
            var winError = PInvoke.FwpmCalloutAdd0(_dynamicSessionHandle, in calloutDescription, default(PSECURITY_DESCRIPTOR), out id);
            if(winError != 0u
                && winError != (uint)HRESULT.FWP_E_ALREADY_EXISTS)
            {
                NetworkUtils.ThrowIfFailed(winError);
            }
        }
    }

    // Sets provider-wide data for provider's callout driver
    public unsafe Guid AddProviderContext(Guid contextKey, ReadOnlySpan<byte> contextData, bool persistent)
    {
        // The blob points into the caller's span, which is pinned only for the duration of
        // FwpmProviderContextAdd0.
        fixed(byte* contextDataPtr = contextData)
        {
            fixed(char* namePtr = "TordaRen VPN split-tunnel context")
            {
                var dataBlob = new FWP_BYTE_BLOB()
                {
                    size = (uint)contextData.Length,
                    data = contextDataPtr,
                };

                // Persistent contexts go to the permanent provider and session, others to the
                // dynamic ones, paired the same way as in CreateFilter.
                var providerKey = persistent ? BuildConfig.PermanentProviderGuid : _dynamicProviderKey;

                var context = new FWPM_PROVIDER_CONTEXT0
                {
                    providerContextKey = contextKey,
                    displayData = new FWPM_DISPLAY_DATA0 { name = namePtr },
                    // FWPM_PROVIDER_CONTEXT_FLAG_PERSISTENT
                    flags = persistent ? 1u : 0u,
                    providerKey = &providerKey,
                    type = FWPM_PROVIDER_CONTEXT_TYPE.FWPM_GENERAL_CONTEXT,
                    Anonymous = new FWPM_PROVIDER_CONTEXT0._Anonymous_e__Union
                    {
                        dataBuffer = &dataBlob
                    }
                };

                ulong id;
                var winError = PInvoke.FwpmProviderContextAdd0(
                    persistent ? _permanentSessionHandle : _dynamicSessionHandle,
                    in context,
                    default(PSECURITY_DESCRIPTOR),
                    out id);

                // On a duplicate key the existing context stays as it is, and the new bytes are
                // not written.
                if(winError != 0u
                    && winError != (uint)HRESULT.FWP_E_ALREADY_EXISTS)
                {
                    NetworkUtils.ThrowIfFailed(winError);
                }
            }
        }

        // Returns the caller's key unchanged, whether or not the context already existed.
        return contextKey;
    }

    /// <summary>
    /// Deletes through the permanent session and skips a key that is not found.
    /// </summary>
    public void DeleteProviderContext(Guid contextKey)
    {
        var winError = PInvoke.FwpmProviderContextDeleteByKey0(_permanentSessionHandle, in contextKey);
        if(winError != 0u
            && winError != (uint)HRESULT.FWP_E_PROVIDER_CONTEXT_NOT_FOUND)
        {
            NetworkUtils.ThrowIfFailed(winError);
        }
    }

    /// <summary>
    /// A persistent filter goes into the permanent session, provider and sublayer; a dynamic one into the
    /// dynamic session and its sublayer, unless <paramref name="permanentSublayer"/> asks for the permanent one.
    /// </summary>
    public unsafe void CreateFilter(Filter filter, bool persistent, bool throwIfAlreadyExists = true, bool permanentSublayer = false)
    {
        // FWPM_FILTER_FLAG_PERSISTENT
        const uint persistentFlag = 1u;

        // Each GetConditions call builds new ConditionValues with their own pinned storage, and
        // the conversion below points into that storage.
        var conditions = filter.GetConditions();
        var nativeConditions = new FWPM_FILTER_CONDITION0[conditions.Length];
        for(var i = 0; i < conditions.Length; i++)
        {
            // The casts work because MatchType and DataType use the same numbers as FWP_MATCH_TYPE
            // and FWP_DATA_TYPE.
            nativeConditions[i] = new FWPM_FILTER_CONDITION0
            {
                fieldKey = conditions[i].FieldKey,
                matchType = (FWP_MATCH_TYPE)conditions[i].MatchType,
                conditionValue = ToNative(conditions[i].ConditionValue)
            };
        }

        // The provider follows persistent alone; permanentSublayer does not change it.
        var providerKey = persistent ? BuildConfig.PermanentProviderGuid : _dynamicProviderKey;
        var callout = filter as CalloutFilter;

        // A null Description pins to a null pointer, which leaves the WFP description unset.
        fixed(char* namePtr = filter.DisplayData.Name)
        fixed(char* descriptionPtr = filter.DisplayData.Description)
        fixed(FWPM_FILTER_CONDITION0* conditionsPtr = nativeConditions)
        {
            // Sublayer choice, traced: persistent true uses the permanent sublayer. Persistent
            // false with permanentSublayer true puts the filter in the permanent sublayer, but it
            // is added through the dynamic session and provider, so it still vanishes at Dispose.
            // A FWP_UINT8 weight is an index from 0 to 15 that WFP maps into a weight range; every
            // FilterWeights value fits.
            var nativeFilter = new FWPM_FILTER0
            {
                filterKey = filter.Key,
                displayData = new FWPM_DISPLAY_DATA0 { name = namePtr, description = descriptionPtr },
                flags = (uint)filter.Flags | (persistent ? persistentFlag : 0u),
                providerKey = &providerKey,
                layerKey = filter.LayerKey,
                subLayerKey = persistent || permanentSublayer ? BuildConfig.PermanentSublayerGuid : _dynamicSublayerKey,
                weight = new FWP_VALUE0
                {
                    type = FWP_DATA_TYPE.FWP_UINT8,
                    Anonymous = new FWP_CONDITION_VALUE0._Anonymous_e__Union { uint8 = filter.Weight }
                },
                numFilterConditions = (uint)nativeConditions.Length,
                filterCondition = nativeConditions.Length > 0 ? conditionsPtr : null,
                action = new FWPM_ACTION0 { type = (uint)filter.Action }
            };

            // For a callout filter the action union carries the callout key. The context key is
            // set only when the filter has one, and WFP reads it only when filter.Flags includes
            // HasProviderContext.
            if(callout is not null)
            {
                nativeFilter.action.Anonymous.calloutKey = callout.CalloutKey;
                if(callout.ProviderContextKey is { } contextKey)
                {
                    nativeFilter.Anonymous.providerContextKey = contextKey;
                }
            }

            var winError = PInvoke.FwpmFilterAdd0(
                persistent ? _permanentSessionHandle : _dynamicSessionHandle,
                in nativeFilter,
                default(PSECURITY_DESCRIPTOR),
                out _);

            // FWP_E_ALREADY_EXISTS is swallowed only on request; with the default, a duplicate key
            // goes to ThrowIfFailed like any other error.
            if(winError == (uint)HRESULT.FWP_E_ALREADY_EXISTS && !throwIfAlreadyExists)
            {
                return;
            }

            NetworkUtils.ThrowIfFailed(winError);
        }

        // The condition values point into memory they own; keep them alive until WFP has copied them.
        GC.KeepAlive(conditions);
    }

    /// <summary>
    /// True when a persistent filter of this product remains in the permanent sublayer, e.g. a kill switch
    /// that was on when the service last stopped.
    /// </summary>
    public unsafe bool HasPermanentFilters()
    {
        // FWPM_FILTER_FLAG_PERSISTENT
        const uint persistentFlag = 1u;
        const uint batchSize = 256;

        // A null template enumerates every filter the session can see, not only this product's, so
        // each entry is checked below.
        NetworkUtils.ThrowIfFailed(PInvoke.FwpmFilterCreateEnumHandle0(_permanentSessionHandle, null, out var enumHandleValue));
        // The using disposes the enum handle on every exit, including the early return true.
        using var enumHandle = new SafeFilterEnumHandle(_permanentSessionHandle, enumHandleValue);

        while(true)
        {
            NetworkUtils.ThrowIfFailed(PInvoke.FwpmFilterEnum0(_permanentSessionHandle, enumHandleValue, batchSize, out var entries, out var returned));
            try
            {
                for(var i = 0; i < returned; i++)
                {
                    // Both the permanent sublayer key and the persistent flag must match.
                    if(entries[i]->subLayerKey == BuildConfig.PermanentSublayerGuid
                        && (entries[i]->flags & persistentFlag) != 0)
                    {
                        return true;
                    }
                }
            }
            finally
            {
                // The batch array that WFP allocated is freed in finally, so a match found
                // mid-batch does not leak it.
                if(entries != null)
                {
                    void* ptr = entries;
                    PInvoke.FwpmFreeMemory0(ref ptr);
                }
            }

            // A short batch means the enumeration is done. For example, 300 filters come back as
            // 256 then 44, and the 44 ends the loop; with exactly 256, the next call returns 0,
            // which also ends it.
            if(returned < batchSize)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Small integers travel inside the union; wider values by the pointer the condition value holds.
    /// </summary>
    private static unsafe FWP_CONDITION_VALUE0 ToNative(in Models.Filters.ConditionValue value)
    {
        // Casts DataType straight to FWP_DATA_TYPE, relying on the two enums using the same
        // numbers.
        var native = new FWP_CONDITION_VALUE0 { type = (FWP_DATA_TYPE)value.Type };
        switch(value.Type)
        {
            case DataType.Uint8:
                // Values up to 32 bits are copied out of the pinned storage into the union itself.
                native.Anonymous.uint8 = *(byte*)value.ValuePtr;
                break;
            case DataType.Uint16:
                native.Anonymous.uint16 = *(ushort*)value.ValuePtr;
                break;
            case DataType.Uint32:
                native.Anonymous.uint32 = *(uint*)value.ValuePtr;
                break;
            // From 64 bits up, the union holds a pointer into ConditionValue's pinned storage,
            // which is why CreateFilter keeps the conditions alive until FwpmFilterAdd0 returns.
            case DataType.Uint64:
                native.Anonymous.uint64 = (ulong*)value.ValuePtr;
                break;
            case DataType.ByteBlob:
                native.Anonymous.byteBlob = (FWP_BYTE_BLOB*)value.ValuePtr;
                break;
            case DataType.Ipv4AddressAndMask:
                native.Anonymous.v4AddrMask = (FWP_V4_ADDR_AND_MASK*)value.ValuePtr;
                break;
            default:
                // Any DataType without a case here is rejected.
                throw new NotSupportedException(value.Type.ToString());
        }
        return native;
    }

    /// <summary>
    /// Closing the dynamic session makes WFP delete the dynamic provider, sublayer, callouts and
    /// filters added through it; persistent objects stay.
    /// </summary>
    public void Dispose()
    {
        _dynamicSessionHandle.Dispose();
        _permanentSessionHandle.Dispose();
    }
}
