/*
 * Declares the web API calls the client makes beyond authentication: listing VPN servers, fetching
 * connection credentials, reading user statistics, state and client IP, requesting a private link,
 * deleting the account, and sending bug reports or feature suggestions. Every method accepts an
 * optional cancellation token.
 */
using TordaRen.Contract.Entities.Authentication;
using TordaRen.Contract.Request;
using TordaRen.Contract.Request.Authentication;
using TordaRen.Contract.Request.Report;
using TordaRen.Contract.Response;
using TordaRen.Contract.Response.Auth;
using TordaRen.Contract.Response.Server;
using TordaRen.Contract.Response.User;

namespace TordaRen.Core.Interfaces.Http.WebApi;

public interface IWebInternalService
{
    Task<List<VpnServerDto>> GetVpnServers(CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike the other calls, fetching connection info also takes an array of API gateways along
    /// with the request.
    /// </summary>
    Task<ServerCredentials> GetConnectInfoAsync(ConnectInfoRequest request, string[] apiGateways, CancellationToken cancellationToken = default);
    Task<UserStatisticResponse> GetUserStatistic(CancellationToken cancellationToken = default);
    Task<IpResponse> GetClientIP(CancellationToken cancellationToken = default);
    Task<UserStateResponse> GetUserState(CancellationToken cancellationToken = default);
    Task<PrivateLinkResponse> GetPrivateLink(PrivateLinkRequest request, CancellationToken cancellationToken = default);
    Task DeleteAccount(CancellationToken cancellationToken = default);
    Task SendReportBug(SendReportBugRequest request, CancellationToken cancellationToken = default);
    Task SuggestFeature(SuggestFeatureRequest request, bool sendAnonymously, CancellationToken cancellationToken = default);
}
