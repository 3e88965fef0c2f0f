// Stand-ins for Windows itself on a host that is not Windows (this machine): the Windows Filtering Platform
// (fwpuclnt.dll) and the named-pipe handshake (pipe ACLs, DPAPI, Authenticode). They let the service's
// container build and its code run; nothing is filtered and no pipe is opened.
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using TordaRen.Rpc.Handshake;
using TordaRen.Rpc.Handshake.Interfaces;
using TordaRen.Service.NetworkFiltering.Engine;
using TordaRen.Service.NetworkFiltering.Models;
using TordaRen.Service.NetworkFiltering.Models.Filters;

namespace TordaRen.Stubs.WindowsHost;

public static class WindowsHostStandIns
{
    public static IServiceCollection AddWindowsHostStandIns(this IServiceCollection services) => services
        .AddSingleton<IFilterEngine, FilterTable>()
        .AddSingleton<IRpcHandshakeClient, NoNamedPipes>();
}

/// <summary>
/// Keeps the filters, callouts and provider contexts it is given in a table, with the engine's rules for
/// duplicates and persistence, and enforces none of them.
/// </summary>
internal sealed class FilterTable : IFilterEngine
{
    private const int FwpErrorAlreadyExists = unchecked((int)0x80320009);

    private readonly Lock _lock = new();
    private readonly Dictionary<Guid, bool> _filtersPersistent = [];
    private readonly HashSet<Guid> _providerContexts = [];
    private readonly HashSet<Guid> _callouts = [];

    public void CreateFilter(Filter filter, bool persistent, bool throwIfAlreadyExists = true, bool permanentSublayer = false)
    {
        lock (_lock)
        {
            if (_filtersPersistent.ContainsKey(filter.Key))
            {
                if (throwIfAlreadyExists)
                    throw new Win32Exception(FwpErrorAlreadyExists);
                return;
            }
            _filtersPersistent[filter.Key] = persistent;
        }
    }

    public void DeleteFiltersIfExist(ReadOnlySpan<Guid> filterKeys)
    {
        lock (_lock)
            foreach (var key in filterKeys)
                _filtersPersistent.Remove(key);
    }

    public bool HasPermanentFilters()
    {
        lock (_lock)
            return _filtersPersistent.ContainsValue(true);
    }

    public Guid AddProviderContext(Guid contextKey, ReadOnlySpan<byte> contextData, bool persistent)
    {
        lock (_lock)
            _providerContexts.Add(contextKey);
        return contextKey;
    }

    public void DeleteProviderContext(Guid contextKey)
    {
        lock (_lock)
            _providerContexts.Remove(contextKey);
    }

    public void EnsureCalloutRegistered(Guid calloutKey, Guid applicableLayerKey, DisplayData displayData)
    {
        lock (_lock)
            _callouts.Add(calloutKey);
    }
}

/// <summary>
/// The handshake needs Windows named pipes; here every connect is refused, as when the app is not running.
/// </summary>
internal sealed class NoNamedPipes : IRpcHandshakeClient
{
    public Task<RpcHandshakeResult> Connect(string publicPipeName, CancellationToken cancellationToken) =>
        Task.FromException<RpcHandshakeResult>(new PlatformNotSupportedException(
            $"Named pipe '{publicPipeName}' needs Windows (pipe ACLs, DPAPI, Authenticode)."));
}
