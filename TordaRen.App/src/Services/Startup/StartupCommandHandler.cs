using System.Web;
using TordaRen.Contract.Entities.Connection;
using TordaRen.Contract.Entities.Navigation;
using TordaRen.Core.Interfaces;
using TordaRen.Core.Interfaces.Application;
using TordaRen.Core.Interfaces.Authentication;
using TordaRen.Core.Interfaces.Configuration;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Infrastructure.Constants;
using TordaRen.Lifecycle.Events;
using Microsoft.Extensions.Logging;

namespace TordaRen.App.Services.Startup;

/// <summary>
/// Handles startup commands provided via the URI scheme (e.g. when the application is launched
/// via a protocol handler) and as command-line arguments on direct launch.
/// Examples:
/// - tordaren://connect - connects to the fastest available server
/// - tordaren://connect?country=DE - connects to a specific country
/// - tordaren://showsettings - opens the general settings
/// - tordaren://showsubscription - opens the pricing page
/// </summary>
public sealed class StartupCommandHandler(
    INavigationService navigationService,
    IVpnConnectionManager vpnConnectionManager,
    INavigableUrls navigableUrls,
    IUserAuthenticator userAuthenticator,
    IIdentityUrlResolver identityUrlResolver,
    ILogger<StartupCommandHandler> logger
)
    : IStartupCommandHandler, IAfterStartup
{
    private const string Scheme = "TordaRen";

    /// <inheritdoc/>
    public Task OnAfterStartup() => HandleAsync(Program.PendingStartupArgument);

    /// <inheritdoc/>
    public async Task HandleAsync(string argument)
    {
        // Anything that is not a well-formed link for this scheme is ignored silently, including
        // an empty or null startup argument.
        if (!TryParseCommand(argument, out var uri, out var command))
        {
            return;
        }

        switch (command)
        {
            case StartupCommand.ShowSettings:
                navigationService.NavigateTo(GeneralScreens.GeneralSettings);
                break;

            case StartupCommand.ShowSubscription:
                try
                {
                    // Pricing may be null, in which case nothing opens and no error is logged.
                    navigableUrls.Pricing?.Open();
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to open subscriptions URL");
                }

                break;

            case StartupCommand.Connect:
                // An invalid country code drops the whole command; it does not fall back to smart
                // connect.
                if (!TryGetConnectParameters(uri, out var parameters))
                {
                    return;
                }

                await ConnectAsync(parameters);
                break;

            default:
                break;
        }
    }

    /// <summary>
    /// Tries to parse the command from the URI.
    /// Example: tordaren://connect?country=DE - Host is "connect", AbsolutePath is "/".
    /// </summary>
    private static bool TryParseCommand(
        string argument,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Uri? uri,
        out StartupCommand command
    )
    {
        uri = null;
        command = StartupCommand.None;

        if (!Uri.TryCreate(argument, UriKind.Absolute, out var parsedUri))
        {
            return false;
        }

        if (
            !parsedUri.Scheme.Equals(
                Scheme,
                StringComparison.OrdinalIgnoreCase
            )
        )
        {
            return false;
        }

        if (
            !string.IsNullOrEmpty(parsedUri.AbsolutePath) && parsedUri.AbsolutePath is not "/"
        )
        {
            return false;
        }

        // Reject malformed URIs carrying a userinfo component or an explicit port
        // (e.g. tordaren://connect:8080 or tordaren://op@connect) — neither is valid for this handler.
        if (parsedUri.UserInfo.Length != 0 || !parsedUri.IsDefaultPort)
        {
            return false;
        }

        // Enum.TryParse also accepts numeric strings and comma-separated names, so the next two
        // checks are what restrict the host to a single named member.
        if (!Enum.TryParse(parsedUri.Host, true, out command))
        {
            return false;
        }

        // Rejects numbers outside the enum's range, e.g. a host of "99".
        if (!Enum.IsDefined(command))
        {
            return false;
        }

        // Requires the host to be the member name itself; a numeric host such as "2" parses and is
        // defined but fails here.
        if (
            !parsedUri.Host.Equals(command.ToString(), StringComparison.OrdinalIgnoreCase)
        )
        {
            return false;
        }

        uri = parsedUri;
        return true;
    }

    private bool TryGetConnectParameters(
        Uri uri,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ConnectParameters? parameters
    )
    {
        // Accepts two- or three-letter ASCII codes only, e.g. "de" or "DEU"; digits, hyphens and
        // non-ASCII letters are rejected.
        static bool IsValidCountryCode(string country) =>
            country.Length is 2 or 3 && country.All(char.IsAsciiLetter);

        var query = HttpUtility.ParseQueryString(uri.Query);
        // With repeated keys (country=DE&country=FR) the values come back comma-joined, so the
        // code fails validation and the link is dropped.
        var country = query["country"];

        // No country code specified - default to smart connect
        if (country is null)
        {
            // An empty value (country=) is not null, so it goes on to validation and is rejected
            // rather than treated as smart connect.
            parameters = new ConnectParameters.Smart();
            return true;
        }

        // Reject malformed country codes rather than forwarding them to the VPN service
        if (!IsValidCountryCode(country))
        {
            logger.LogWarning(
                "Rejected connect link with invalid country code: {Country}",
                country
            );
            parameters = null;
            return false;
        }

        // Normalised to upper case, so "de" and "DE" lead to the same request.
        parameters = new ConnectParameters.Country(country.ToUpperInvariant());
        return true;
    }

    private async Task ConnectAsync(ConnectParameters parameters)
    {
        // Unauthenticated users are sent to login instead of connecting.
        if (!userAuthenticator.IsAuthenticated)
        {
            try
            {
                // Exceptions here are logged and swallowed, so a failed login redirect never fails
                // the startup sequence.
                identityUrlResolver.ResolveLogin();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to open login URL");
            }

            return;
        }

        await vpnConnectionManager.Connect(parameters);
    }
}
