using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using TordaRen.Contract.Entities.Authentication;
using TordaRen.Contract.Request;
using TordaRen.Core.Interfaces.Http;
using TordaRen.Infrastructure.Http.Extensions;
using TordaRen.Infrastructure.Http.Models.Request;

namespace TordaRen.Infrastructure.Http.WebServices;

/// <summary>
/// VPN session calls. Connect, reconnect and switch differ only in path and request type, and they
/// carry the server's gateway list.
/// </summary>
internal sealed class WebVpnSessionService : IWebVpnSessionService
{
    private readonly IHttpRequestProcessor _processor;

    public WebVpnSessionService(IHttpRequestProcessor processor)
    {
        _processor = processor;
    }

    /// <summary>
    /// Gets connection information.
    /// </summary>
    /// <param name="request"><see cref="ConnectInfoRequest"/> - user's city code and protocol.</param>
    /// <returns><see cref="ServerCredentials"/> - containing server access credentials.</returns>
    public Task<ServerCredentials> GetConnectInfo(ConnectInfoRequest request, string[] apiGateways, CancellationToken cancellationToken = default)
        => Execute("/connect", request, apiGateways, cancellationToken);

    /// <summary>
    /// Gets reconnection information.
    /// </summary>
    /// <param name="request"><see cref="ConnectInfoRequest"/> - user's city code and protocol.</param>
    /// <returns><see cref="ServerCredentials"/> - containing server access credentials.</returns>
    public Task<ServerCredentials> Reconnect(ConnectInfoRequest request, string[] apiGateways, CancellationToken cancellationToken = default)
        => Execute("/reconnect", request, apiGateways, cancellationToken);

    /// <summary>
    /// Gets switch information.
    /// </summary>
    /// <param name="request"><see cref="SwitchInfoRequest"/></param>
    public Task<ServerCredentials> Switch(SwitchInfoRequest request, string[] apiGateways, CancellationToken cancellationToken = default)
        => Execute("/switch", request, apiGateways, cancellationToken);

    /// <summary>
    /// Disconnects from selected server.
    /// </summary>
    /// <exception cref="InvalidOperationException"></exception>
    /// <returns><see cref="Task"/> The task object representing the asynchronous operation.</returns>
    public async Task Disconnect(CancellationToken cancellationToken = default)
    {
        // Unlike connect, this attaches no gateway list.
        var command = HttpRequestCommandFactory.CreateAuthorized("/disconnect", HttpMethod.Post);

        await _processor.Execute(command, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends an other third party vpn detected.
    /// </summary>
    /// <returns><see cref="Task"/> The task object representing the asynchronous operation.</returns>
    public async Task OtherVpnDetected(CancellationToken cancellationToken = default)
    {
        // A GET with no body: calling the endpoint is itself the report.
        var command = HttpRequestCommandFactory.CreateAuthorized("/vpn-detected", HttpMethod.Get);

        await _processor.Execute(command, cancellationToken).ConfigureAwait(false);
    }

    private Task<ServerCredentials> Execute<TRequest>(string endpoint, TRequest request, string[] apiGateways, CancellationToken cancellationToken)
        where TRequest : class
    {
        // Gateways are tried in the given order, keeping only those the data center service knows.
        // If none remain, the global gateways are used instead.
        var command = HttpRequestCommandFactory
            .CreateAuthorized<ServerCredentials>(endpoint, HttpMethod.Post)
            .WithApiGateways(apiGateways)
            .WithJsonBody(request);

        return _processor.Execute(command, cancellationToken);
    }
}
