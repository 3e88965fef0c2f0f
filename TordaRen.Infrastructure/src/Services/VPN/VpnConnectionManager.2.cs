/*
 * Coordinates VPN connect requests and keeps the context of the current connection. A request is
 * skipped when the state already shows a connection to the same city or country; otherwise it goes
 * through ExecuteConnectionPipeline. That method opens an error-log session, sets the state to
 * Connecting, runs the pipeline and stores the context only on success. Messenger messages keep
 * CurrentConnectionContext in step: a service-ready message starts a check that adopts a
 * connection the service already holds, and Disconnected or Error clears the context, with
 * Disconnected also ending the log session.
 */
using TordaRen.Common.Extensions;
using TordaRen.Contract.Entities.Connection;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Diagnostics;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Rpc.Contracts;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using TordaRen.Rpc.Contract.Enums;

namespace TordaRen.Infrastructure.Services.VPN
{
    public sealed class VpnConnectionManager(
        IVpnServerProvider vpnServerProvider,
        IVpnConnectionStateService vpnConnectionStateService,
        ISafeRpcContractController vpnServiceCaller,
        IErrorLogReporter errorLogReporter,
        IVpnConnectionPipeline pipeline,
        ILogger<VpnConnectionManager> logger) : IVpnConnectionManager, IRecipient<ServiceRunningStatusMessage>, IRecipient<VpnConnectionChangedMessage>
    {
        public VpnConnectionContext? CurrentConnectionContext { get; private set; }
        
        public void Receive(ServiceRunningStatusMessage message)
        {
            // The check is started without being awaited and is handed to SafeIgnore with the
            // logger.
            if (message.IsServiceReady) RunAlreadyConnectedCheck().SafeIgnore(logger);
        }

        public void Receive(VpnConnectionChangedMessage message)
        {
            switch (message.Status)
            {
                // Other statuses leave CurrentConnectionContext unchanged.
                case VpnConnectionStatus.Disconnected:
                    errorLogReporter.EndSession();
                    CurrentConnectionContext = null;
                    break;
                case VpnConnectionStatus.Error:
                    CurrentConnectionContext = null;
                    break;
            }
        }

        public Task Connect(ConnectParameters connectParameters)
        {
            // A repeat request returns a completed task without touching the state or the context.
            var newConnection = IsNewConnection(connectParameters);
            if (!newConnection) return Task.CompletedTask;
            
            // Read before ExecuteConnectionPipeline calls UpdateState, so it still holds the
            // server being left.
            var currentConnection = vpnConnectionStateService.CurrentState.Server?.ConnectionCountry;
            // With no stored context a fresh context is built with false; otherwise a Switch
            // carries the old city and country codes.
            var connectionContext = CurrentConnectionContext is null
                ? new VpnConnectionContext(connectParameters, false)
                : new VpnConnectionContext.Switch(connectParameters, currentConnection?.CityCode, currentConnection?.CountryCode);
            
            return ExecuteConnectionPipeline(connectionContext);
            
            
            //Local function
            bool IsNewConnection(ConnectParameters parameters)
            {
                // Any status other than Connected always counts as new.
                if (vpnConnectionStateService.VpnStatus != VpnConnectionStatus.Connected) return true;

                // For example, when connected to city "X", a request for city "X" returns false
                // and is skipped. When the state has no server, null differs from the code, so the
                // request counts as new.
                if (parameters is ConnectParameters.City cityParameters)
                    return vpnConnectionStateService.CurrentState.Server?.ConnectionCountry.CityCode != cityParameters.CityCode;

                if (parameters is ConnectParameters.Country countryParameters)
                    return vpnConnectionStateService.CurrentState.Server?.ConnectionCountry.CountryCode != countryParameters.CountryCode;
                
                // Parameter kinds other than City and Country always reconnect.
                return true;
            }
        }
        
        /// <summary>
        /// Skips the same-destination check and always runs the pipeline.
        /// </summary>
        public Task Connect(VpnConnectionContext context) => ExecuteConnectionPipeline(context);

        public async Task<Contract.Entities.Server.VpnServer?> GetConnectedVpnServer()
        {
            var connection = await vpnServiceCaller.GetConnectionState();
            var connectedServer = ResolveConnectedVpnServer(connection);
            return connectedServer;
        }
        
        private async Task ExecuteConnectionPipeline(VpnConnectionContext context)
        {
            errorLogReporter.BeginSession();
            
            vpnConnectionStateService.UpdateState(VpnConnectionStatus.Connecting, null, context.ConnectParameters);

            var startingTimestamp = Stopwatch.GetTimestamp();
            // ConfigureAwait(false) means the code below may run on a thread-pool thread.
            var result = await pipeline.Execute(context).ConfigureAwait(false);
            // On any other result, CurrentConnectionContext keeps its previous value and no state
            // is updated here.
            if (result is VpnConnectPipelineResult.SuccessVpnConnectPipelineResult)
            {
                logger.LogInformation("VPN Pipeline completed successfully in {Duration}ms", Stopwatch.GetElapsedTime(startingTimestamp).TotalMilliseconds);
                CurrentConnectionContext = (result as VpnConnectPipelineResult.SuccessVpnConnectPipelineResult)?.Context;
            }
        }

        private async Task RunAlreadyConnectedCheck()
        {
            var currentConnectionState = await vpnServiceCaller.GetConnectionState();
            var connectedVpnServer = ResolveConnectedVpnServer(currentConnectionState);
            
            // The state is updated only when a server is resolved; otherwise it is left alone.
            if (connectedVpnServer is not null)
                vpnConnectionStateService.UpdateState(currentConnectionState.ConnectionStatus, connectedVpnServer);
        }
        
        private Contract.Entities.Server.VpnServer? ResolveConnectedVpnServer(Rpc.Contract.Entities.Connection.VpnConnectionState? currentConnection)
        {
            // Returns null when there is no state, when the state is Disconnected, or when it has
            // no city code.
            if (currentConnection == null || currentConnection.ConnectionStatus == VpnConnectionStatus.Disconnected || currentConnection.CityCode == null)
                return null;
            
            // Prefers the server already in the state; otherwise takes the first public server
            // with the same city code, which may also be null.
            return vpnConnectionStateService.CurrentState.Server ?? vpnServerProvider.PublicServers.FirstOrDefault(x => x.CityCode == currentConnection.CityCode);
        }
    }
}
