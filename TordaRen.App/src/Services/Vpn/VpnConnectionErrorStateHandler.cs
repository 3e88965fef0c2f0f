/*
 * Shows an error box when a VpnConnectionChangedMessage carries a connection error. No internet
 * gets a localized message and title. A failed connection shows its detail text when there is one,
 * and a fixed message otherwise. Any other error gets a generic localized message.
 */
using TordaRen.App.Services.Modals;
using TordaRen.Contract.Entities.Connection;
using TordaRen.Contract.Messages;
using TordaRen.UI.Shared.Localization;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using TordaRen.Common.Extensions;

namespace TordaRen.App.Services.Vpn;

public class VpnConnectionErrorStateHandler : IRecipient<VpnConnectionChangedMessage>
{
    private readonly IModalService _modalService;
    private readonly ILogger<VpnConnectionErrorStateHandler> _logger;

    public VpnConnectionErrorStateHandler(
        IModalService modalService,
        ILogger<VpnConnectionErrorStateHandler> logger
    )
    {
        _modalService = modalService;
        _logger = logger;
    }

    public void Receive(VpnConnectionChangedMessage message)
    {
        // A message with no error is a normal state change, so nothing is shown.
        if (message.ConnectionError is null)
            return;

        switch (message.ConnectionError)
        {
            case VpnConnectionError.NoInternet:
                ShowModalWindowSafeIgnore(TordaRen.App.Properties.Resources.check_internet_connection.Localized(),
                    TordaRen.App.Properties.Resources.no_internet_connection.Localized());
                break;

            // This case matches only when Detail is non-empty. A null or empty detail falls
            // through to the general ConnectionFailed case below.
            case VpnConnectionError.ConnectionFailed { Detail: { Length: > 0 } detail }:
                ShowModalWindowSafeIgnore(detail);
                break;

            case VpnConnectionError.ConnectionFailed:
                ShowModalWindowSafeIgnore("Couldn't establish a connection to the VPN server");
                break;

            // Covers every error type not matched above.
            default:
                ShowModalWindowSafeIgnore(TordaRen.App.Properties.Resources.connection_error.Localized());
                break;
        }
    }

    /// <summary>
    /// Receive is synchronous, so the box's task is not awaited. Instead it is handed to SafeIgnore
    /// with the logger and Error level.
    /// </summary>
    private void ShowModalWindowSafeIgnore(string text, string? title = null) =>
        _modalService.ShowErrorBox(text, title).SafeIgnore(_logger, LogLevel.Error);
}
