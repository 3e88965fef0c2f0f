using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using TordaRen.Contract.Entities.Authentication;
using TordaRen.Contract.Request.Authentication;
using TordaRen.Contract.Request.Report;
using TordaRen.Contract.Response;
using TordaRen.Contract.Response.Auth;
using TordaRen.Contract.Response.Server;
using TordaRen.Contract.Response.User;
using TordaRen.Core.Interfaces.Http;
using TordaRen.Infrastructure.Http.Extensions;
using TordaRen.Infrastructure.Http.Models.Request;

namespace TordaRen.Infrastructure.Http.WebServices;

/// <summary>
/// Thin wrapper over the request processor: each method only builds a command (path, method,
/// authorization, body, options) and runs it. Gateway choice, the Authorization header and the /v1
/// prefix are applied later by the processor's handler chain.
/// </summary>
internal sealed class WebApiService : IWebApiService
{
    private readonly IHttpRequestProcessor _processor;

    public WebApiService(IHttpRequestProcessor processor)
    {
        _processor = processor;
    }

    /// <summary>
    /// Gets authentication info by username with password/secret key using oauth 2 <see href="https://datatracker.ietf.org/doc/html/rfc6749"/>
    /// </summary>
    public async Task<AuthInfo> GetAuthInfoAsync(AuthInfoRequest request, CancellationToken cancellationToken = default)
    {
        // Unauthorized because this call is what obtains the token. The credentials travel as a
        // JSON body.
        var command = HttpRequestCommandFactory
            .CreateUnauthorized<AuthInfo>("/token", HttpMethod.Post)
            .WithJsonBody(request);

        return await _processor.Execute(command, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sign out account from connection.
    /// </summary>
    /// <exception cref="ObjectDisposedException"/>
    /// <exception cref="InvalidOperationException"/>
    /// <exception cref="OperationCanceledException"/>
    /// <returns><see cref="Task"/> The task object representing the asynchronous operation.</returns>
    public async Task LogOutAsync(CancellationToken cancellationToken = default)
    {
        // Authorized POST with no body, so the session is identified only by the bearer token
        // added in the pipeline.
        var command = HttpRequestCommandFactory.CreateAuthorized("/logout", HttpMethod.Post);

        await _processor.Execute(command, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets list of available cities.
    /// </summary>
    /// <returns>Vpn servers info (<see cref="VpnServerDto"/>)</returns>
    public async Task<List<VpnServerDto>> GetVpnServers(CancellationToken cancellationToken = default)
    {
        // Needs no token, so the server list can load before sign-in.
        var command = HttpRequestCommandFactory
            .CreateUnauthorized<List<VpnServerDto>>("/cities", HttpMethod.Get)
            .Cacheable();

        return await _processor.Execute(command, cancellationToken).ConfigureAwait(false);
    }

    public async Task<string[]> GetApiGateways(CancellationToken cancellationToken = default)
    {
        // Anycast sets the anycast base address and skips gateway selection entirely, so this
        // request does not depend on which gateways are reachable.
        var command = HttpRequestCommandFactory
            .CreateAuthorized<string[]>("/api-gateways", HttpMethod.Get)
            .AnycastEndpoint()
            .Cacheable();

        return await _processor.Execute(command, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets list of available countries.
    /// </summary>
    /// <returns><see cref="List{CountryAvailabilityDto}"/> - List of available countries</returns>
    public async Task<List<CountryAvailabilityDto>> GetAvailableCountries(CancellationToken cancellationToken = default)
    {
        var command = HttpRequestCommandFactory.CreateUnauthorized<List<CountryAvailabilityDto>>("/countries/availability", HttpMethod.Get);

        return await _processor.Execute(command, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets user vpn consumption
    /// </summary>
    /// <returns>UserStatisticResponse</returns>
    public async Task<UserStatisticResponse> GetUserStatistic(DayOfWeek weekStart, CancellationToken cancellationToken = default)
    {
        // tz_offset is the local zone's standard offset in seconds, without daylight saving: UTC+2
        // sends "7200" and UTC-5:30 sends "-19800". Invariant culture keeps any fraction written
        // with '.'. week_start is the DayOfWeek number, Sunday 0 to Saturday 6, so Monday sends
        // "1".
        var command = HttpRequestCommandFactory
            .CreateAuthorized<UserStatisticResponse>("/statistics", HttpMethod.Get)
            .WithQueryParameter("tz_offset", TimeZoneInfo.Local.BaseUtcOffset.TotalSeconds.ToString(CultureInfo.InvariantCulture))
            .WithQueryParameter("week_start", ((int)weekStart).ToString())
            .Cacheable();

        return await _processor.Execute(command, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IpResponse> GetClientIp(CancellationToken cancellationToken = default)
    {
        // Anycast and the fast timeout, so the IP check neither waits on gateway rotation nor
        // blocks for long.
        var command = HttpRequestCommandFactory
            .CreateAuthorized<IpResponse>("/my-ip", HttpMethod.Get)
            .AnycastEndpoint()
            .WithPhase("my_ip")
            .WithEvent("myip_request")
            .WithFastTimeOut();

        return await _processor.Execute(command, cancellationToken).ConfigureAwait(false);
    }

    public async Task<UserStateResponse> GetUserState(CancellationToken cancellationToken = default)
    {
        var command = HttpRequestCommandFactory
            .CreateAuthorized<UserStateResponse>("/state", HttpMethod.Get)
            .WithPhase("state")
            .WithEvent("state_refresh")
            .Cacheable();

        return await _processor.Execute(command, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets private link (homepage, logout, subscription).
    /// </summary>
    /// <param name="request"><see cref="PrivateLinkRequest"/> - containing where redirect should be ended.</param>
    /// <returns><see cref="PrivateLinkResponse"/> - URL.</returns>
    public async Task<PrivateLinkResponse> GetPrivateLink(PrivateLinkRequest request, CancellationToken cancellationToken = default)
    {
        // request.Type is placed into the path as its string form. Nothing else from the request
        // is sent.
        var command = HttpRequestCommandFactory.CreateAuthorized<PrivateLinkResponse>($"/private-links/{request.Type}", HttpMethod.Get);

        return await _processor.Execute(command, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends IP location report.
    /// </summary>
    /// <param name="request"><see cref="CheckIpRequest"/> - containing IPv4 and IPv6 addresses.</param>
    /// <returns><see cref="Task"/> The task object representing the asynchronous operation.</returns>
    public async Task SendIpLocationReport(CheckIpRequest request, CancellationToken cancellationToken = default)
    {
        // Both report methods send the same CheckIpRequest shape and differ only in the action
        // path.
        var command = HttpRequestCommandFactory
            .CreateAuthorized("/register-action/use/ip-location", HttpMethod.Post)
            .WithJsonBody(request);

        await _processor.Execute(command, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends Cloudflare report.
    /// </summary>
    /// <param name="request"><see cref="CheckIpRequest"/> - containing IPv4 and IPv6 addresses.</param>
    /// <returns><see cref="Task"/> The task object representing the asynchronous operation.</returns>
    public async Task SendCloudflareReport(CheckIpRequest request, CancellationToken cancellationToken = default)
    {
        var command = HttpRequestCommandFactory
            .CreateAuthorized("/register-action/use/cloudflare", HttpMethod.Post)
            .WithJsonBody(request);

        await _processor.Execute(command, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a bug report about certain issue.
    /// </summary>
    /// <remarks>
    /// Request class should be contain email property.
    /// </remarks>
    /// <returns><see cref="Task"/> The task object representing the asynchronous operation.</returns>
    public async Task SendBugReport(BugReportRequest request, CancellationToken cancellationToken = default)
    {
        // Unauthorized and sent as form data, so reports can be sent while signed out.
        var command = HttpRequestCommandFactory
            .CreateUnauthorized("/issue-reports", HttpMethod.Post)
            .WithFormDataBody(request);

        await _processor.Execute(command, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Suggests new feature.
    /// </summary>
    /// <remarks>
    /// Request class should be contain email property.
    /// </remarks>
    /// <param name="request"><see cref="SuggestFeatureRequest"/></param>
    /// <param name="sendAnonymously">Sets email to an anonymous placeholder address.</param>
    /// <returns><see cref="Task"/> The task object representing the asynchronous operation.</returns>
    public async Task SuggestFeature(SuggestFeatureRequest request, bool sendAnonymously, CancellationToken cancellationToken = default)
    {
        // This overwrites Email on the caller's own request object, so the caller also sees the
        // placeholder afterwards.
        if (sendAnonymously)
        {
            request.Email = "Anonymous@gmail.com";
        }

        var command = HttpRequestCommandFactory
            .CreateUnauthorized("/feature-suggestions", HttpMethod.Post)
            .WithFormDataBody(request);

        await _processor.Execute(command, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends account deletion request.
    /// </summary>
    /// <returns><see cref="Task"/> The task object representing the asynchronous operation.</returns>
    public async Task DeleteAccount(CancellationToken cancellationToken = default)
    {
        var command = HttpRequestCommandFactory.CreateAuthorized("/account/delete-request", HttpMethod.Post);

        await _processor.Execute(command, cancellationToken).ConfigureAwait(false);
    }
}
