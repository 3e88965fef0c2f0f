/*
 * Turns one command-line argument into an app action: opening settings, opening the pricing page,
 * or starting a smart VPN connection. After startup it handles Program.PendingStartupArgument, and
 * HandleAsync can also be called directly through IStartupCommandHandler. ParseCommand maps three
 * exact strings, and anything else becomes None, which matches no case and is ignored.
 */
using System;
using System.Threading.Tasks;
using TordaRen.Contract.Entities.Connection;
using TordaRen.Contract.Entities.Navigation;
using TordaRen.Core.Interfaces.Application;
using TordaRen.Core.Interfaces.Configuration;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Infrastructure.Constants;
using TordaRen.Lifecycle.Events;
using Microsoft.Extensions.Logging;

namespace TordaRen.App.Services.Startup;

public sealed class StartupCommandHandler : IStartupCommandHandler, IAfterStartup
{
    private readonly INavigationService navigationService;
    private readonly IVpnConnectionManager vpnConnectionManager;
    private readonly INavigableUrls navigableUrls;
    private readonly ILogger<StartupCommandHandler> logger;

    public StartupCommandHandler(
        INavigationService navigationService, IVpnConnectionManager vpnConnectionManager,
        INavigableUrls navigableUrls, ILogger<StartupCommandHandler> logger)
    {
        this.navigationService = navigationService;
        this.vpnConnectionManager = vpnConnectionManager;
        this.navigableUrls = navigableUrls;
        this.logger = logger;
    }

    public async Task OnAfterStartup()
    {
        await HandleAsync(Program.PendingStartupArgument);
    }

    public async Task HandleAsync(string? argument)
    {
        // Null means no argument was given, so nothing happens.
        if (argument is null)
            return;

        switch (ParseCommand(argument))
        {
            case StartupCommand.ShowSettings:
                navigationService.NavigateTo(GeneralScreens.SettingsCommon);
                break;
            case StartupCommand.ShowSubscription:
                try
                {
                    // When Pricing is null the null-conditional skips opening; an exception from
                    // Open is logged and swallowed, so it never reaches OnAfterStartup.
                    navigableUrls.Pricing?.Open();
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to open subscriptions URL");
                }
                break;
            case StartupCommand.SmartConnect:
                // The only awaited action, so an exception from Connect propagates to the caller
                // of HandleAsync.
                await vpnConnectionManager.Connect(new ConnectParameters.Smart());
                break;
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive: "--showsettings" gives None and no action runs.
    /// </summary>
    private static StartupCommand ParseCommand(string argument) => argument switch
    {
        "--ShowSettings" => StartupCommand.ShowSettings,
        "--ShowSubscription" => StartupCommand.ShowSubscription,
        "--SmartConnect" => StartupCommand.SmartConnect,
        _ => StartupCommand.None
    };
}
