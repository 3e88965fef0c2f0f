using TordaRen.Rpc.Contract.Entities.Connection;
using TordaRen.Service.Features.Vpn.Abstractions;
using TordaRen.Service.Features.Vpn.State;

namespace TordaRen.Service.Features.Vpn.Connections.Ikev2;

/// <summary>
/// Holds a connection request together with the server domain chosen for it
/// and the factory that creates the IKEv2 connection.
/// </summary>
internal sealed class Ikev2ConnectionEndpoint : IConnectionEndpoint
{
    private readonly ConnectionRequest<VpnCredentials> _request;
    private readonly IIkev2VpnConnectionFactory _ikev2;

    /// <summary>City code of the requested location.</summary>
    public string CityCode => _request.CityCode;

    /// <summary>
    /// Domain of the first server in the credentials' server list; null when none is available.
    /// Exposed as a get-only property; it can only be set via <see cref="Create"/>.
    /// </summary>
    public string? Domain { get; }

    private Ikev2ConnectionEndpoint(
        ConnectionRequest<VpnCredentials> request,
        IIkev2VpnConnectionFactory ikev2,
        string? domain)
    {
        _request = request;
        _ikev2 = ikev2;
        Domain = domain;
    }

    /// <summary>
    /// Takes the domain of the first server in the request's server list and returns the endpoint.
    /// </summary>
    public static IConnectionEndpoint Create(
        ConnectionRequest<VpnCredentials> request,
        IIkev2VpnConnectionFactory ikev2)
    {
        // A null server list counts as empty, leaving Domain null; the error then comes from
        // Connect instead of Create.
        AsaInfo[] candidates = request.Credentials.Servers ?? [];
        var first = candidates.FirstOrDefault();

        return new Ikev2ConnectionEndpoint(
            request,
            ikev2,
            first?.Domain);
    }

    public async Task<IVpnConnection> Connect(CancellationToken ct)
    {
        // A missing domain fails here, before any IKEv2 state is created.
        string host = Domain ?? throw new InvalidOperationException(
            $"Cannot connect before a server domain has been resolved.");

        var credentials = _request.Credentials;
        Ikev2ConnectionState state = await _ikev2.CreateState(CityCode, host, credentials.UserName, credentials.Password, ct);

        return await _ikev2.Create(state, ct);
    }
}
