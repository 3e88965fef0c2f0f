/*
 * Sends VPN connect and disconnect commands, and the connection-status query, to the service
 * through the command and query sources. Connect and GetCurrentConnection first check that the
 * service pipe server is available and throw VpnServiceUnavailableException if it is not.
 * Disconnect sends without that check. Every call uses CancellationToken.None.
 */
using TordaRen.Rpc.Contract.Constants;
using TordaRen.Rpc.Contract.PipeSub;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Contract.Exceptions;
using TordaRen.VPN.Contract.Requests;
using TordaRen.VPN.Contract.Response;

namespace TordaRen.Infrastructure.Services.VPN;

/// <summary>
///     Service that calls the vpn service
/// </summary>
public sealed class VpnServiceCaller : IVpnConnectionCallerClient
{
    private readonly IQuerySource _querySource;
    private readonly ICommandSource _commandSource;

    public VpnServiceCaller(IQuerySource querySource, ICommandSource commandSource)
    {
        _querySource = querySource;
        _commandSource = commandSource;
    }

    public Task Connect(VpnConnectionRequest request)
    {
        if (!PipeServerNames.ServiceServer.IsAvailable())
        {
            // Connect is not async, so this exception is thrown at call time rather than stored in
            // a returned task.
            throw new VpnServiceUnavailableException();
        }

        return _commandSource.Command(request, CancellationToken.None);
    }

    public Task Disconnect()
    {
        return _commandSource.Command(new VpnConnectionDisconnect(), CancellationToken.None);
    }

    public async Task<ConnectionStatusResponse> GetCurrentConnection()
    {
        if (!PipeServerNames.ServiceServer.IsAvailable())
        {
            throw new VpnServiceUnavailableException();
        }

        return await _querySource.Query(
            new GetConnectionStatusRequest(),
            CancellationToken.None);
    }
}
