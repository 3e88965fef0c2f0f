/*
 * Manages the WFP callouts and application-scoped filters that carry split tunnelling. It keeps
 * three pieces of state: the active provider context key, the keys of the connected filter set and
 * the keys of pre-connection soft blocks. EnsureCalloutsRegistered registers the callouts whose
 * IDs the later filters reference. In exclude mode, InstallSoftBlockFilters blocks the listed apps
 * until InstallConnectedFilters builds the full set, which is created first and only then replaces
 * the previous filters, soft blocks and context. RemoveAllSplitTunnelingFilters deletes everything
 * recorded, filters before the context they may reference.
 */
using TordaRen.Service.NetworkFiltering.Engine;
using TordaRen.Service.NetworkFiltering.Entities;
using TordaRen.Service.NetworkFiltering.Models;
using TordaRen.Service.NetworkFiltering.Models.Filters;
using System.Runtime.InteropServices;
using Windows.Win32;

namespace TordaRen.Service.NetworkFiltering.SplitTunneling;

/// <summary>
/// Installs application-scoped WFP callout filters for split tunnelling:
/// one provider context (for excluded-app redirects), callout filters
/// for the ALE and outbound transport layers, and an explicit IPv6
/// hard-block filter for each excluded app.
/// </summary>
internal sealed class SplitTunnelingCalloutInstaller(IFilterEngine filterEngine) : ISplitTunnelingCalloutInstaller
{
    private readonly IFilterEngine _filterEngine = filterEngine;
    /// <summary>
    /// Guid.Empty means no provider context is installed; include mode leaves it empty.
    /// </summary>
    private Guid _activeContextKey = Guid.Empty;
    /// <summary>
    /// Keys from the last successful InstallConnectedFilters, replaced as a whole on the next
    /// success.
    /// </summary>
    private readonly List<Guid> _connectedFilterKeys = [];
    /// <summary>
    /// Soft-block keys accumulate across InstallSoftBlockFilters calls until a successful
    /// InstallConnectedFilters or RemoveAllSplitTunnelingFilters deletes them.
    /// </summary>
    private readonly List<Guid> _softBlockFilterKeys = [];

    public void EnsureCalloutsRegistered()
    {
        // Seven callouts are ensured, one for each ID the install methods use; DnsProtectV4 sits
        // on the IPv4 auth-connect layer rather than on a redirect layer.
        _filterEngine.EnsureCalloutRegistered(
            SplitTunnelingCalloutIds.BindRedirectV4,
            PInvoke.FWPM_LAYER_ALE_BIND_REDIRECT_V4,
            new DisplayData("TordaRen VPN BindRedirectV4", null));

        _filterEngine.EnsureCalloutRegistered(
            SplitTunnelingCalloutIds.BindRedirectV6,
            PInvoke.FWPM_LAYER_ALE_BIND_REDIRECT_V6,
            new DisplayData("TordaRen VPN BindRedirectV6", null));

        _filterEngine.EnsureCalloutRegistered(
            SplitTunnelingCalloutIds.ConnectRedirectV4,
            PInvoke.FWPM_LAYER_ALE_CONNECT_REDIRECT_V4,
            new DisplayData("TordaRen VPN ConnectRedirectV4", null));

        _filterEngine.EnsureCalloutRegistered(
            SplitTunnelingCalloutIds.ConnectRedirectV6,
            PInvoke.FWPM_LAYER_ALE_CONNECT_REDIRECT_V6,
            new DisplayData("TordaRen VPN ConnectRedirectV6", null));

        _filterEngine.EnsureCalloutRegistered(
            SplitTunnelingCalloutIds.DnsProtectV4,
            PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4,
            new DisplayData("TordaRen VPN DnsProtectV4", null));

        _filterEngine.EnsureCalloutRegistered(
            SplitTunnelingCalloutIds.FlowEstablishedV4,
            PInvoke.FWPM_LAYER_ALE_FLOW_ESTABLISHED_V4,
            new DisplayData("TordaRen VPN FlowEstablishedV4", null));

        _filterEngine.EnsureCalloutRegistered(
            SplitTunnelingCalloutIds.OutboundTransportV4,
            PInvoke.FWPM_LAYER_OUTBOUND_TRANSPORT_V4,
            new DisplayData("TordaRen VPN OutboundTransportV4", null));
    }

    /// <summary>
    /// Soft blocks are created independently of InstallConnectedFilters and stay until it succeeds,
    /// so calling this twice for the same app adds a second pair of filters.
    /// </summary>
    public void InstallSoftBlockFilters(
        IReadOnlyList<string> appPaths,
        Common.Enums.SplitTunnelingMode mode)
    {
        // Include mode installs no soft blocks, so the method returns without touching the
        // recorded keys.
        if (mode != Common.Enums.SplitTunnelingMode.ExcludeSelectedApps)
        {
            return;
        }

        // Block excluded apps on AUTH_CONNECT until the VPN connects;
        // InstallConnectedFilters removes these once the callout filters
        // are in place.
        foreach (var appPath in appPaths)
        {
            // Each app gets two block filters, one for each IP version, so three apps add six keys
            // to the list.
            var filterKey = Guid.NewGuid();
            _filterEngine.CreateFilter(
                new BlockAppFilter(
                    filterKey,
                    PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4,
                    new("TordaRen VPN soft-block V4", null),
                    appPath,
                    weight: 6),
                false,
                true,
                false);
            _softBlockFilterKeys.Add(filterKey);

            var filterKeyV6 = Guid.NewGuid();
            _filterEngine.CreateFilter(
                new BlockAppFilter(
                    filterKeyV6,
                    PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V6,
                    new("TordaRen VPN soft-block V6", null),
                    appPath,
                    weight: 6),
                false,
                true,
                false);
            _softBlockFilterKeys.Add(filterKeyV6);
        }
    }

    /// <summary>
    /// Installs the application-scoped callout filters (and, in exclude mode,
    /// a new provider context) after the VPN tunnel interface exists. The
    /// previous connected filters, soft blocks and provider context are
    /// removed only once the new set is in place.
    /// </summary>
    public void InstallConnectedFilters(
        IReadOnlyList<string> appPaths,
        ReadOnlySpan<byte> providerContextData,
        Common.Enums.SplitTunnelingMode mode)
    {
        // The current state is snapshotted before any change, so the old set can be deleted after
        // the new one succeeds; an empty list becomes null and its deletion is skipped.
        var previousContextKey = _activeContextKey;
        var previousConnectedKeys = _connectedFilterKeys.Count > 0
            ? _connectedFilterKeys.ToArray()
            : null;
        var previousSoftBlockKeys = _softBlockFilterKeys.Count > 0
            ? _softBlockFilterKeys.ToArray()
            : null;

        // Install new filters first; only tear down the previous ones once
        // the full set is in place. If anything throws mid-install, the
        // partial new filters are removed and the previous set stays as it
        // was.
        var newKeys = new List<Guid>();
        // newContextKey starts empty so the catch block can tell whether a context was actually
        // created.
        var newContextKey = Guid.Empty;

        try
        {
            // Any mode other than ExcludeSelectedApps takes the include path, which ignores
            // appPaths and creates no provider context, so newContextKey stays Guid.Empty.
            if (mode != Common.Enums.SplitTunnelingMode.ExcludeSelectedApps)
            {
                InstallIncludeFilters(newKeys);
            }
            else
            {
                // The context carries providerContextData, and its key is handed to every
                // exclude-mode callout filter in this install.
                newContextKey = _filterEngine.AddProviderContext(
                    Guid.NewGuid(),
                    providerContextData,
                    false);
                InstallExcludeFilters(appPaths, newContextKey, newKeys);
            }
        }
        catch
        {
            // Roll back the half-installed filter set so the previous
            // set isn't torn down by a failed retry.
            _filterEngine.DeleteFiltersIfExist(CollectionsMarshal.AsSpan(newKeys));
            // No field has been modified yet, so after the rollback the recorded state still
            // describes the previous set; if AddProviderContext itself throws, newKeys is empty
            // and nothing is left to delete.
            if (newContextKey != Guid.Empty)
            {
                _filterEngine.DeleteProviderContext(newContextKey);
            }
            throw;
        }

        // Example: switching from exclude to include mode sets the key to Guid.Empty here, and the
        // old context is deleted below after its filters.
        _activeContextKey = newContextKey;

        if (previousConnectedKeys is not null)
        {
            _filterEngine.DeleteFiltersIfExist(previousConnectedKeys);
        }

        // Soft blocks are removed only now, after the callout filters are in place, so excluded
        // apps stay blocked throughout the switch.
        if (previousSoftBlockKeys is not null)
        {
            _filterEngine.DeleteFiltersIfExist(previousSoftBlockKeys);
        }

        if (previousContextKey != Guid.Empty)
        {
            // Only delete the previous context AFTER the filters that
            // referenced it have been removed.
            _filterEngine.DeleteProviderContext(previousContextKey);
        }

        // The new keys become the connected set, and the soft-block list is emptied because those
        // filters were deleted above.
        _connectedFilterKeys.Clear();
        _connectedFilterKeys.AddRange(newKeys);
        _softBlockFilterKeys.Clear();
    }

    private void InstallExcludeFilters(
        IReadOnlyList<string> appPaths,
        Guid contextKey,
        List<Guid> keys)
    {
        // Each app adds eight filters, and one outbound-transport filter is added after the loop,
        // so two apps give 2 × 8 + 1 = 17 keys.
        foreach (var appPath in appPaths)
        {
            // Each key is pushed into keys right after its filter is created, so a throw later in
            // the loop still leaves every created filter in the list that the rollback deletes.
            var bindRedirectKeyV4 = Guid.NewGuid();
            _filterEngine.CreateFilter(
                new CalloutFilter(
                    bindRedirectKeyV4,
                    PInvoke.FWPM_LAYER_ALE_BIND_REDIRECT_V4,
                    new("TordaRen VPN bind-redirect V4", null),
                    SplitTunnelingCalloutIds.BindRedirectV4,
                    contextKey,
                    appPath,
                    weight: 4),
                false,
                true,
                false);
            keys.Add(bindRedirectKeyV4);

            var bindRedirectKeyV6 = Guid.NewGuid();
            _filterEngine.CreateFilter(
                new CalloutFilter(
                    bindRedirectKeyV6,
                    PInvoke.FWPM_LAYER_ALE_BIND_REDIRECT_V6,
                    new("TordaRen VPN bind-redirect V6", null),
                    SplitTunnelingCalloutIds.BindRedirectV6,
                    contextKey,
                    appPath,
                    weight: 4),
                false,
                true,
                false);
            keys.Add(bindRedirectKeyV6);

            var connectRedirectKeyV4 = Guid.NewGuid();
            _filterEngine.CreateFilter(
                new CalloutFilter(
                    connectRedirectKeyV4,
                    PInvoke.FWPM_LAYER_ALE_CONNECT_REDIRECT_V4,
                    new("TordaRen VPN connect-redirect V4", null),
                    SplitTunnelingCalloutIds.ConnectRedirectV4,
                    contextKey,
                    appPath,
                    weight: 4),
                false,
                true,
                false);
            keys.Add(connectRedirectKeyV4);

            var connectRedirectKeyV6 = Guid.NewGuid();
            _filterEngine.CreateFilter(
                new CalloutFilter(
                    connectRedirectKeyV6,
                    PInvoke.FWPM_LAYER_ALE_CONNECT_REDIRECT_V6,
                    new("TordaRen VPN connect-redirect V6", null),
                    SplitTunnelingCalloutIds.ConnectRedirectV6,
                    contextKey,
                    appPath,
                    weight: 4),
                false,
                true,
                false);
            keys.Add(connectRedirectKeyV6);

            var dnsProtectKey = Guid.NewGuid();
            _filterEngine.CreateFilter(
                new CalloutFilter(
                    dnsProtectKey,
                    PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4,
                    new("TordaRen VPN dns-protect V4", null),
                    SplitTunnelingCalloutIds.DnsProtectV4,
                    contextKey,
                    appPath,
                    weight: 5),
                false,
                true,
                false);
            keys.Add(dnsProtectKey);

            var dnsProtectKeyBlock = Guid.NewGuid();
            // Same callout, layer, context, app and weight as the filter above; only the final
            // CreateFilter argument differs, being true.
            _filterEngine.CreateFilter(
                new CalloutFilter(
                    dnsProtectKeyBlock,
                    PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4,
                    new("TordaRen VPN dns-protect V4", null),
                    SplitTunnelingCalloutIds.DnsProtectV4,
                    contextKey,
                    appPath,
                    weight: 5),
                false,
                true,
                true);
            keys.Add(dnsProtectKeyBlock);

            // Hard-block excluded apps on IPv6 so they can't leave
            // the tunnel over IPv6.
            var ipv6HardBlockKey = Guid.NewGuid();
            // This is a plain block filter, not a callout, so it takes no context; its key goes
            // into the same list and is removed with the rest.
            _filterEngine.CreateFilter(
                new BlockAppFilter(
                    ipv6HardBlockKey,
                    PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V6,
                    new("TordaRen VPN IPv6 hard-block", null),
                    appPath,
                    weight: 6),
                false,
                true,
                false);
            keys.Add(ipv6HardBlockKey);

            var flowEstablishedKey = Guid.NewGuid();
            _filterEngine.CreateFilter(
                new CalloutFilter(
                    flowEstablishedKey,
                    PInvoke.FWPM_LAYER_ALE_FLOW_ESTABLISHED_V4,
                    new("TordaRen VPN flow-established V4", null),
                    SplitTunnelingCalloutIds.FlowEstablishedV4,
                    contextKey,
                    appPath,
                    weight: 4),
                false,
                true,
                false);
            keys.Add(flowEstablishedKey);
        }

        // The outbound-transport filter is added once per install, not once per app.
        AddOutboundTransportFilter(keys);
    }

    /// <summary>
    /// Include mode always yields six keys: five callout filters plus the outbound-transport
    /// filter. Unlike exclude mode, it adds no IPv6 connect-redirect, no second DNS filter and no
    /// IPv6 block.
    /// </summary>
    private void InstallIncludeFilters(List<Guid> keys)
    {
        // No provider context and no app condition: these filters apply
        // to every application.
        var bindKey = Guid.NewGuid();
        _filterEngine.CreateFilter(
            new CalloutFilter(
                bindKey,
                PInvoke.FWPM_LAYER_ALE_BIND_REDIRECT_V4,
                new("TordaRen VPN bind-redirect V4 (global)", null),
                SplitTunnelingCalloutIds.BindRedirectV4,
                null,
                null,
                weight: 4),
            false,
            true,
            false);
        keys.Add(bindKey);

        var bindKeyV6 = Guid.NewGuid();
        _filterEngine.CreateFilter(
            new CalloutFilter(
                bindKeyV6,
                PInvoke.FWPM_LAYER_ALE_BIND_REDIRECT_V6,
                new("TordaRen VPN bind-redirect V6 (global)", null),
                SplitTunnelingCalloutIds.BindRedirectV6,
                null,
                null,
                weight: 4),
            false,
            true,
            false);
        keys.Add(bindKeyV6);

        var connectRedirectKeyV4 = Guid.NewGuid();
        _filterEngine.CreateFilter(
            new CalloutFilter(
                connectRedirectKeyV4,
                PInvoke.FWPM_LAYER_ALE_CONNECT_REDIRECT_V4,
                new("TordaRen VPN connect-redirect V4 (global)", null),
                SplitTunnelingCalloutIds.ConnectRedirectV4,
                null,
                null,
                weight: 4),
            false,
            true,
            false);
        keys.Add(connectRedirectKeyV4);

        var dnsProtectKey = Guid.NewGuid();
        // Uses the same DnsProtectV4 callout as exclude mode, labelled here as an auth permit.
        _filterEngine.CreateFilter(
            new CalloutFilter(
                dnsProtectKey,
                PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4,
                new("TordaRen VPN auth-permit V4 (global)", null),
                SplitTunnelingCalloutIds.DnsProtectV4,
                null,
                null,
                weight: 5),
            false,
            true,
            false);
        keys.Add(dnsProtectKey);

        var flowEstablishedKey = Guid.NewGuid();
        _filterEngine.CreateFilter(
            new CalloutFilter(
                flowEstablishedKey,
                PInvoke.FWPM_LAYER_ALE_FLOW_ESTABLISHED_V4,
                new("TordaRen VPN flow-established V4 (global)", null),
                SplitTunnelingCalloutIds.FlowEstablishedV4,
                null,
                null,
                weight: 4),
            false,
            true,
            false);
        keys.Add(flowEstablishedKey);

        AddOutboundTransportFilter(keys);
    }

    private void AddOutboundTransportFilter(List<Guid> keys)
    {
        // The filter is built without a context or app path, and its key joins the caller's list,
        // so it is deleted with the rest of the set.
        var injectKey = Guid.NewGuid();
        _filterEngine.CreateFilter(
            new OutboundTransportFilter(
                injectKey,
                PInvoke.FWPM_LAYER_OUTBOUND_TRANSPORT_V4,
                new("TordaRen VPN outbound-transport inject V4", null),
                SplitTunnelingCalloutIds.OutboundTransportV4,
                weight: 4),
            false,
            true,
            false);
        keys.Add(injectKey);
    }

    /// <summary>
    /// Deletes in the same order as InstallConnectedFilters: connected filters, then soft blocks,
    /// then the provider context, each list cleared only after its deletion call returns.
    /// </summary>
    public void RemoveAllSplitTunnelingFilters()
    {
        if (_connectedFilterKeys.Count > 0)
        {
            _filterEngine.DeleteFiltersIfExist(_connectedFilterKeys.ToArray());
            _connectedFilterKeys.Clear();
        }

        if (_softBlockFilterKeys.Count > 0)
        {
            _filterEngine.DeleteFiltersIfExist(_softBlockFilterKeys.ToArray());
            _softBlockFilterKeys.Clear();
        }

        if (_activeContextKey != Guid.Empty)
        {
            _filterEngine.DeleteProviderContext(_activeContextKey);
            // Resetting to Guid.Empty means a later InstallConnectedFilters finds no previous
            // context to delete.
            _activeContextKey = Guid.Empty;
        }
    }
}
