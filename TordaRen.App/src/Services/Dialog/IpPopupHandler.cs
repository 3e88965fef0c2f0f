/*
 * Opens the IP-check popup after a VPN connection the user started. The handler stores the status
 * from each connection message in a field. When a client IP update arrives, it checks that stored
 * status, the popup setting and the current connection context. It then asks the modal service for
 * the popup without awaiting it.
 */
using System.Windows;

using System.Windows.Threading;

using TordaRen.App.Services.Modals;

using Microsoft.Extensions.Logging;

using TordaRen.Core.Extensions;

using TordaRen.Contract.Entities.Server;

using TordaRen.Rpc.Contract.Enums;

using TordaRen.Core.Interfaces.VPN;
using TordaRen.Core.Interfaces.Settings;
using TordaRen.Contract.Messages;

using TordaRen.App.ViewModels;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.Services.Dialog
{
    public sealed class IpPopupHandler : IRecipient<VpnConnectionChangedMessage>, IRecipient<ClientIPUpdatedMessage>
    {
        private IModalService _modalService;
        private IAppSettings _appSettings;
        private IVpnConnectionManager _vpnConnectionManager;
        private IVpnConnectionStateService _vpnConnectionStateService;
        private ILogger<IpPopupHandler> _logger;

        /// <summary>
        /// Holds the status from the last connection message; until one arrives it holds the enum's
        /// default value.
        /// </summary>
        private VpnConnectionStatus _connectionStatus;

        public IpPopupHandler(
            IModalService modalService,
            IAppSettings appSettings,
            IVpnConnectionManager manager,
            IVpnConnectionStateService vpnConnectionStateService,
            ILogger<IpPopupHandler> logger)
        {
            _modalService = modalService;
            _appSettings = appSettings;
            _vpnConnectionManager = manager;
            _vpnConnectionStateService = vpnConnectionStateService;
            _logger = logger;
        }

        public void Receive(VpnConnectionChangedMessage message)
        {
            _connectionStatus = message.Status;
        }

        public void Receive(ClientIPUpdatedMessage message)
        {
            // A null context, automatic connects, reconnects, adopted connections and pause/resume
            // contexts all show nothing, so only a connection with none of these flags gets the
            // popup.
            if (_connectionStatus == VpnConnectionStatus.Connected
                && _appSettings.ShowConnectionPopup
                && _vpnConnectionManager.CurrentConnectionContext is var ctx
                && ctx is not null
                && !ctx.IsAutoConnect
                && !ctx.IsReconnect
                && !ctx.IsAdopted
                && ctx is not PauseResumeVpnConnectionContext)
            {
                ShowPopup();
            }
        }

        public void ShowPopup()
        {
            // Without a server in the current state there is no country to pass, so the popup is
            // skipped and only an error is logged.
            if (_vpnConnectionStateService.CurrentState.Server is not { } server)
            {
                _logger.LogError("Cannot show IP-check popup. Connection country is unknown.");
                return;
            }

            _ = _modalService.ShowModalWindow<CheckIpPopupViewModel>(vm =>
            {
                // The gateway falls back to an empty string when no connection context is present.
                vm.Initialize(server.ConnectionCountry, _vpnConnectionManager.CurrentConnectionContext?.ActiveServerGateway ?? string.Empty);
            });
        }
    }
}
