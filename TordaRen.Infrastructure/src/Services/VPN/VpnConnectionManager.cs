/*
 * Tracks the context of the current VPN connection and runs the connection pipeline. At init, if
 * the service is ready and already Connected or reconnecting to a known public city, the client
 * adopts that state instead of starting a new connection. Connect skips requests that match the
 * active connection, picks a Switch context when a context already exists, marks the state
 * Connecting, runs the pipeline, and stores the resulting context on success. Disconnected and
 * ConnectionError messages clear the stored context, and Disconnected also ends the error-log
 * session that each pipeline run begins.
 */
using System.Diagnostics;
using TordaRen.Contract.Messages;
using TordaRen.Contract.Entities.Connection;
using TordaRen.Contract.Entities.Server;
using TordaRen.Core.Interfaces.Diagnostics;
using TordaRen.Core.Interfaces.Resiliency;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Lifecycle.Events;
using TordaRen.Rpc.Contract.Enums;
using TordaRen.Rpc.Contracts;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Services.VPN;

public sealed partial class VpnConnectionManager(
    IVpnServerProvider vpnServerProvider,
    IVpnConnectionStateService vpnConnectionStateService,
    ISafeRpcContractController vpnServiceCaller,
    IServiceHealthChecker serviceHealthChecker,
    IErrorLogReporter errorLogReporter,
    IVpnConnectionPipeline pipeline,
    ILogger<VpnConnectionManager> logger
    ) : IVpnConnectionManager, IAfterInit, IRecipient<VpnConnectionChangedMessage>
{
    public async Task OnAfterInit()
    {
        if (!serviceHealthChecker.IsServiceReady) return;

        var state = await vpnServiceCaller.GetConnectionState();
        
        if (state is not {
                ConnectionStatus: VpnConnectionStatus.Connected or VpnConnectionStatus.TimedOutReconnecting,
                CityCode: { } cityCode
            }) return;

        var server = vpnServerProvider.PublicServers.FirstOrDefault(x => x.CityCode == cityCode);

        // Adoption happens only while local state is still Disconnected, so a connection already
        // tracked here is not overwritten. A city code missing from the public server list is
        // ignored.
        if (server is null || vpnConnectionStateService.VpnStatus != VpnConnectionStatus.Disconnected) return;
        
        logger.LogInformation("Adopting service state {Status} for {CityCode}", state.ConnectionStatus, cityCode);
        
        CurrentConnectionContext = new VpnConnectionContext(new ConnectParameters.City(cityCode)){
            IsAdopted = true
        };
        
        vpnConnectionStateService.UpdateState(state.ConnectionStatus, server);
    }

    public void Receive(VpnConnectionChangedMessage message)
    {
        switch (message.Status)
        {
            case VpnConnectionStatus.Disconnected:
                errorLogReporter.EndSession();
                CurrentConnectionContext = null;
                break;

            case VpnConnectionStatus.ConnectionError:
                CurrentConnectionContext = null;
                break;

            default: break;
        }
    }

    public Task Connect(ConnectParameters connectParameters)
    {
        if (!IsNewConnection(connectParameters)) return Task.CompletedTask;
            
        var activeConnectionCountry = vpnConnectionStateService.CurrentState.Server?.ConnectionCountry;
        // A stored context means a connection is already tracked, so a Switch context carries the
        // current city and country codes. Both are null when the current state has no server.
        var context = CurrentConnectionContext is not null 
            ? new VpnConnectionContext.Switch(connectParameters, activeConnectionCountry?.CityCode, activeConnectionCountry?.CountryCode) 
            : new VpnConnectionContext(connectParameters);

        return ExecuteConnectionPipeline(context);
    }
    
    public Task Connect(VpnConnectionContext context) => 
        ExecuteConnectionPipeline(context);

    public async Task<VpnServer?> GetConnectedVpnServer()
    {
        var state = await vpnServiceCaller.GetConnectionState();
        
        if (state is null || state.CityCode is not { } cityCode || state.ConnectionStatus == VpnConnectionStatus.Disconnected)
            return null;
        
        // The locally tracked server takes precedence, and the city lookup is used only when local
        // state holds no server.
        return vpnConnectionStateService.CurrentState.Server 
               ?? vpnServerProvider.PublicServers.FirstOrDefault(x => x.CityCode == cityCode);
    }

    private async Task ExecuteConnectionPipeline(VpnConnectionContext context)
    {
        errorLogReporter.BeginSession();
        vpnConnectionStateService.UpdateState(VpnConnectionStatus.Connecting, vpnServer: null, connectParameters: context.ConnectParameters);

        var startingTimestamp = Stopwatch.GetTimestamp();
        var result = await pipeline.Execute(context).ConfigureAwait(false);
        
        // Only a success result replaces the stored context; any other result leaves it as it was.
        if (result is VpnConnectPipelineResult.SuccessVpnConnectPipelineResult success)
        {
            logger.LogInformation(
                "VPN Pipeline completed successfully in {Duration}ms",
                Stopwatch.GetElapsedTime(startingTimestamp).TotalMilliseconds
            );
            
            CurrentConnectionContext = success.Context;
        }
    }
    
    /// <summary>
    /// Any status other than Connected counts as new. When Connected, a City request is new only if
    /// its code differs: connected to city A, a request for A returns false. Country requests work
    /// the same way, and other parameter kinds always count as new.
    /// </summary>
    private bool IsNewConnection(ConnectParameters parameters) => 
        vpnConnectionStateService.VpnStatus != VpnConnectionStatus.Connected || parameters switch
        {
            ConnectParameters.City city => vpnConnectionStateService.CurrentState.Server?.ConnectionCountry.CityCode != city.CityCode,
            ConnectParameters.Country country => vpnConnectionStateService.CurrentState.Server?.ConnectionCountry.CountryCode != country.CountryCode,
            _ => true
        };
}
