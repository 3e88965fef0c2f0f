/*
 * Turns one startup argument, from the jump list or the command line, into an action after the app
 * has started. The action opens Settings, opens the pricing URL or starts a VPN connection.
 * OnAfterStartup forwards the pending argument to HandleAsync. ParseCommand maps it by exact
 * string match, and anything unrecognised becomes None, which does nothing.
 */
using TordaRen.Contract.Entities.Navigation;
using TordaRen.Core.Interfaces.Application;
using TordaRen.Core.Interfaces.Configuration;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Infrastructure.Constants;
using TordaRen.Lifecycle.Events;
using TordaRen.VPN.Contract.Entities;
using Microsoft.Extensions.Logging;

namespace TordaRen.App.Services.Startup;

/// <summary>
/// Processes jump list or command line arguments after the app has been loaded.
/// </summary>
public sealed class StartupCommandHandler : IStartupCommandHandler, IAfterStartup
{
    private readonly INavigationService _navigationService;
    private readonly IVpnConnectionManager _vpnConnectionManager;
    private readonly INavigableUrls _navigableUrls;
    private readonly ILogger<StartupCommandHandler> _logger;

    public StartupCommandHandler(
        INavigationService navigationService,
        IVpnConnectionManager vpnConnectionManager,
        INavigableUrls navigableUrls,
        ILogger<StartupCommandHandler> logger)
    {
        _navigationService = navigationService;
        _vpnConnectionManager = vpnConnectionManager;
        _navigableUrls = navigableUrls;
        _logger = logger;
    }

    // Handles the startup commands of jump list or cli
    public async Task OnAfterStartup()
    {
        await HandleAsync(Program.PendingStartupArgument);
    }

    public async Task HandleAsync(string argument)
    {
        // A null argument means the app was launched without a command, so nothing is parsed.
        if (argument == null)
        {
            return;
        }

        var command = ParseCommand(argument);

        switch (command)
        {
            case StartupCommand.ShowSettings:
                _navigationService.NavigateTo(GeneralScreens.Settings);
                break;

            case StartupCommand.ShowSubscription:
                try
                {
                    // Pricing may be null, in which case nothing opens; exceptions from Open are
                    // logged rather than rethrown so a failed browser launch does not fault
                    // startup.
                    _navigableUrls.Pricing?.Open();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to open subscriptions URL");
                }

                break;

            case StartupCommand.SmartConnect:
                // Uses default connect parameters and cannot be cancelled; because the call is
                // awaited, any exception it throws reaches the caller of HandleAsync.
                await _vpnConnectionManager.Connect(new ConnectParameters(), CancellationToken.None);
                break;
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive, with strings equal to the jump list task arguments;
    /// for example "--showsettings" maps to None.
    /// </summary>
    private static StartupCommand ParseCommand(string argument) =>
        argument switch
        {
            "--ShowSettings" => StartupCommand.ShowSettings,
            "--ShowSubscription" => StartupCommand.ShowSubscription,
            "--SmartConnect" => StartupCommand.SmartConnect,
            _ => StartupCommand.None,
        };
}
