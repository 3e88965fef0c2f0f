/*
 * Hands out HttpClients under a rotating client name, so IHttpClientFactory keeps a separate
 * handler, with its own connections, for each name. CreateClient marks the current name as used.
 * OnTcpSessionsFlushed swaps in a new GUID-based name only if the current one was used, so
 * repeated flushes with no requests in between create no extra names.
 */
using System;
using System.Net.Http;
using System.Threading;

namespace TordaRen.Infrastructure.Http.Connections;

internal sealed class VpnAwareHttpClientFactory : IVpnAwareHttpClientFactory
{
    private const string ClientNamePrefix = "tordaren-api-";

    private readonly IHttpClientFactory _clientFactory;
    private readonly Lock _gate;
    private string _clientName;
    private volatile bool _used;

    public VpnAwareHttpClientFactory(IHttpClientFactory clientFactory)
    {
        _clientFactory = clientFactory;
        _gate = new Lock();
        _clientName = NewClientName();
    }

    public HttpClient CreateClient()
    {
        string currentClientName;
        using (_gate.EnterScope())
        {
            _used = true;
            currentClientName = _clientName;
        }

        // Called outside the lock: a flush after this point leaves an already returned client on
        // the old name.
        return _clientFactory.CreateClient(currentClientName);
    }

    public void OnTcpSessionsFlushed()
    {
        using (_gate.EnterScope())
        {
            if (!_used)
            {
                return;
            }

            _clientName = NewClientName();
            _used = false;
        }
    }

    private static string NewClientName() => ClientNamePrefix + Guid.NewGuid().ToString("N");
}
