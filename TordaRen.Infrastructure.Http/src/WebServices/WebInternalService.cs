/*
 * Exposes the web API calls as typed methods. Each one builds a command with
 * HttpRequestCommandFactory, choosing authorized or unauthorized access, a path and an HTTP
 * method. It may add a JSON or form-data body, a query parameter, a gateway list, the fast timeout
 * or a closed connection, then awaits the shared processor. Methods with a type argument return
 * the deserialized response, and the others only await completion.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TordaRen.Contract.Entities.Authentication;
using TordaRen.Contract.Request;
using TordaRen.Contract.Request.Authentication;
using TordaRen.Contract.Request.Report;
using TordaRen.Contract.Response;
using TordaRen.Contract.Response.Auth;
using TordaRen.Contract.Response.Server;
using TordaRen.Contract.Response.User;
using TordaRen.Core.Interfaces.Http.WebApi;
using TordaRen.Infrastructure.Http.Extensions;
using TordaRen.Infrastructure.Http.PipeLine;

namespace TordaRen.Infrastructure.Http.WebServices;

internal class WebInternalService(IHttpRequestProcessor processor) : IWebInternalService
{
    public async Task<List<VpnServerDto>?> GetVpnServers(CancellationToken cancellationToken = default) =>
        await processor.Execute<List<VpnServerDto>?>(HttpRequestCommandFactory
            .CreateUnauthorized<List<VpnServerDto>?>("/cities", HttpMethod.Get), cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The connect call goes through the given gateways, carries the request as JSON and is marked
    /// to close its connection afterwards.
    /// </summary>
    public async Task<ServerCredentials?> GetConnectInfoAsync(ConnectInfoRequest request, string[] apiGateways, CancellationToken cancellationToken = default) =>
        await processor.Execute<ServerCredentials?>(HttpRequestCommandFactory
            .CreateAuthorized<ServerCredentials?>("/connect", HttpMethod.Post)
            .WithApiGateways(apiGateways)
            .WithJsonBody(request)
            .WithCloseConnection(), cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// tz_offset is the local zone's base UTC offset in seconds, for example 7200 for UTC+2.
    /// BaseUtcOffset ignores daylight saving, and ToString uses the current culture.
    /// </summary>
    public async Task<UserStatisticResponse?> GetUserStatistic(CancellationToken cancellationToken = default) =>
        await processor.Execute<UserStatisticResponse?>(HttpRequestCommandFactory
            .CreateAuthorized<UserStatisticResponse?>("/statistics", HttpMethod.Get)
            .WithQueryParameter("tz_offset", TimeZoneInfo.Local.BaseUtcOffset.TotalSeconds.ToString()), cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The IP lookup is marked for the fast timeout.
    /// </summary>
    public async Task<IpResponse?> GetClientIP(CancellationToken cancellationToken = default) =>
        await processor.Execute<IpResponse?>(HttpRequestCommandFactory
            .CreateUnauthorized<IpResponse?>("/my-ip", HttpMethod.Get)
            .WithFastTimeOut(), cancellationToken).ConfigureAwait(false);

    public async Task<UserStateResponse?> GetUserState(CancellationToken cancellationToken = default) =>
        await processor.Execute<UserStateResponse?>(HttpRequestCommandFactory
            .CreateAuthorized<UserStateResponse?>("/state", HttpMethod.Get), cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The request Type is appended to the path as is, so its string form becomes the last path
    /// segment.
    /// </summary>
    public async Task<PrivateLinkResponse?> GetPrivateLink(PrivateLinkRequest request, CancellationToken cancellationToken = default) =>
        await processor.Execute<PrivateLinkResponse?>(HttpRequestCommandFactory
            .CreateAuthorized<PrivateLinkResponse?>("/private-links/" + request.Type, HttpMethod.Get), cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Bug reports go out unauthorized as form data.
    /// </summary>
    public async Task SendReportBug(SendReportBugRequest request, CancellationToken cancellationToken = default) =>
        await processor.Execute(HttpRequestCommandFactory
            .CreateUnauthorized("/issue-reports", HttpMethod.Post)
            .WithFormDataBody(request), cancellationToken).ConfigureAwait(false);

    public async Task SuggestFeature(SuggestFeatureRequest request, bool sendAnonymously, CancellationToken cancellationToken = default)
    {
        // Anonymous sending overwrites Email on the caller's own request object with a fixed
        // placeholder before it is sent, so the caller sees the change too.
        if (sendAnonymously)
            request.Email = "Anonymous@gmail.com";
        await processor.Execute(HttpRequestCommandFactory
            .CreateUnauthorized("/feature-suggestions", HttpMethod.Post)
            .WithFormDataBody(request), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Posts the account deletion request with no body and no typed result.
    /// </summary>
    public async Task DeleteAccount(CancellationToken cancellationToken = default) =>
        await processor.Execute(HttpRequestCommandFactory.CreateAuthorized("/account/delete-request", HttpMethod.Post), cancellationToken)
            .ConfigureAwait(false);
}
