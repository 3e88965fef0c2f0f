/*
 * Declares the client calls to the web API: auth info exchange and logout, fetches of servers,
 * gateways and countries, user statistics, client IP and user state, private links, and several
 * report and feature submissions. Every member is async and takes an optional CancellationToken
 * that defaults to none.
 */
using TordaRen.Contract.Entities.Authentication;
using TordaRen.Contract.Request.Authentication;
using TordaRen.Contract.Request.Report;
using TordaRen.Contract.Response;
using TordaRen.Contract.Response.Auth;
using TordaRen.Contract.Response.User;

namespace TordaRen.Core.Interfaces.Http;

public interface IWebApiService
{
    Task<AuthInfo> GetAuthInfoAsync(AuthInfoRequest request, CancellationToken cancellationToken = default);
    Task LogOutAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The full namespace is given because Contract.Response.Server is not imported above.
    /// </summary>
    Task<List<Contract.Response.Server.VpnServerDto>> GetVpnServers(CancellationToken cancellationToken = default);
    /// <summary>
    /// The returned string[] has the same shape as the apiGateways argument taken by
    /// IWebVpnSessionService calls.
    /// </summary>
    Task<string[]> GetApiGateways(CancellationToken cancellationToken = default);
    Task<List<CountryAvailabilityDto>> GetAvailableCountries(CancellationToken cancellationToken = default);
    Task<UserStatisticResponse> GetUserStatistic(DayOfWeek weekStart, CancellationToken cancellationToken = default);
    Task<IpResponse> GetClientIp(CancellationToken cancellationToken = default);
    Task<UserStateResponse> GetUserState(CancellationToken cancellationToken = default);
    Task<PrivateLinkResponse> GetPrivateLink(PrivateLinkRequest request, CancellationToken cancellationToken = default);
    Task SendIpLocationReport(CheckIpRequest request, CancellationToken cancellationToken = default);
    Task SendCloudflareReport(CheckIpRequest request, CancellationToken cancellationToken = default);
    Task SendBugReport(BugReportRequest request, CancellationToken cancellationToken = default);
    Task SuggestFeature(SuggestFeatureRequest request, bool sendAnonymously, CancellationToken cancellationToken = default);
    Task DeleteAccount(CancellationToken cancellationToken = default);
}
