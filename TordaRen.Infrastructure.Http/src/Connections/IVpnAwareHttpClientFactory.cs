namespace TordaRen.Infrastructure.Http.Connections;

/// <summary>
/// Hands out HTTP clients; after the tunnel resets its TCP sessions, new clients stop reusing the
/// old pooled connections.
/// </summary>
public interface IVpnAwareHttpClientFactory
{
    HttpClient CreateClient();

    void OnTcpSessionsFlushed();
}
