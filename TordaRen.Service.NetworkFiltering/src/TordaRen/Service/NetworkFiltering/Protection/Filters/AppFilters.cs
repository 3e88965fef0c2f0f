/*
 * Manages permit filters that let three executables make outbound connections: the application,
 * the running process itself, and the launcher. ApplyPermit creates an IPv4 and an IPv6
 * connect-layer filter for each, six in total, keyed by fixed FilterIds. RemovePermit deletes
 * exactly those six keys.
 */
using TordaRen.Common.AppPaths;
using TordaRen.Service.NetworkFiltering.Configuration;
using TordaRen.Service.NetworkFiltering.Engine;
using TordaRen.Service.NetworkFiltering.Models;
using TordaRen.Service.NetworkFiltering.Models.Filters;
using Windows.Win32;

namespace TordaRen.Service.NetworkFiltering.Protection.Filters;

internal class AppFilters(IAppPathsProvider appPathsProvider, IFilterEngine filterEngine)
{
    private readonly IAppPathsProvider _appPathsProvider = appPathsProvider;
    private readonly IFilterEngine _filterEngine = filterEngine;

    /// <summary>
    /// Each CreateFilter call passes true as throwIfAlreadyExists. Calling this twice without
    /// RemovePermit in between therefore asks the engine to fail on the first duplicate, and
    /// filters already created by that call stay in place.
    /// </summary>
    public void ApplyPermit(bool persistent)
    {
        var appPath = _appPathsProvider.ApplicationExecutablePath;
        var appDisplayData = new DisplayData("TordaRen VPN permit app", "Permit TordaRen VPN app to bypass VPN tunnel");
        _filterEngine.CreateFilter(new PermitAppFilter(FilterIds.PermitAppV4Id, PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4, appDisplayData, appPath), persistent, true);
        _filterEngine.CreateFilter(new PermitAppFilter(FilterIds.PermitAppV6Id, PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V6, appDisplayData, appPath), persistent, true);

        var serviceDisplayData = new DisplayData("TordaRen VPN permit app service", "Permit TordaRen VPN service to bypass VPN tunnel");
        // Environment.ProcessPath is the executable of the current process, so this permits the
        // process running this code; the ! operator asserts it is non-null.
        var svcPath = Environment.ProcessPath;
        _filterEngine.CreateFilter(new PermitAppFilter(FilterIds.PermitAppServiceV4Id, PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4, serviceDisplayData, svcPath!), persistent, true);
        _filterEngine.CreateFilter(new PermitAppFilter(FilterIds.PermitAppServiceV6Id, PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V6, serviceDisplayData, svcPath!), persistent, true);

        var launcherPath = _appPathsProvider.LauncherExecutablePath;
        var launcherDisplayData = new DisplayData("TordaRen VPN permit app launcher", "Permit TordaRen VPN launcher to bypass VPN tunnel");
        _filterEngine.CreateFilter(new PermitAppFilter(FilterIds.PermitAppLauncherV4Id, PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4, launcherDisplayData, launcherPath), persistent, true);
        _filterEngine.CreateFilter(new PermitAppFilter(FilterIds.PermitAppLauncherV6Id, PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V6, launcherDisplayData, launcherPath), persistent, true);
    }

    /// <summary>
    /// Missing IDs are tolerated, so this can run before ApplyPermit or after one that stopped
    /// partway.
    /// </summary>
    public void RemovePermit()
        => _filterEngine.DeleteFiltersIfExist([FilterIds.PermitAppV4Id, FilterIds.PermitAppV6Id, FilterIds.PermitAppServiceV4Id, FilterIds.PermitAppServiceV6Id, FilterIds.PermitAppLauncherV4Id, FilterIds.PermitAppLauncherV6Id]);
}
