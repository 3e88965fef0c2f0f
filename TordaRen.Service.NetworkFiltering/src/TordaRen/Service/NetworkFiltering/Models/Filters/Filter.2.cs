/*
 * Base for filter models. Subclasses fix the key, layer, action, flags and weight at construction
 * and build their match conditions in GetConditions, which FilterEngine.CreateFilter calls once
 * per add.
 */
using System;
using System.Runtime.InteropServices;
using TordaRen.Service.NetworkFiltering.Engine;
using Windows.Win32;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;

namespace TordaRen.Service.NetworkFiltering.Models.Filters;

internal abstract class Filter
{
    private protected Filter(Guid key, Guid layerKey, DisplayData displayData, FilterAction action, FilterFlags flags, byte weight)
    {
        Key = key;
        DisplayData = displayData;

        LayerKey = layerKey;
        Action = action;
        Flags = flags;
        Weight = weight;
    }

    public Guid Key { get; }
    public DisplayData DisplayData { get; }

    public Guid LayerKey { get; }
    public FilterAction Action { get; }
    public FilterFlags Flags { get; }
    public byte Weight { get; }

    public IntPtr ProviderContextKey { get; protected set; } = IntPtr.Zero;

    public abstract FilterCondition[] GetConditions();

    public void Register(IFilterEngine engine, bool persistent, bool permanentSublayer = false)
    {
        // Uses the default throwIfAlreadyExists, so registering a key that is already present
        // reaches ThrowIfFailed.
        engine.CreateFilter(this, persistent, permanentSublayer: permanentSublayer);
    }

    public void Unregister(IFilterEngine engine)
    {
        // A key that is not there is skipped, so unregistering twice is harmless.
        engine.DeleteFiltersIfExist([Key]);
    }
}
