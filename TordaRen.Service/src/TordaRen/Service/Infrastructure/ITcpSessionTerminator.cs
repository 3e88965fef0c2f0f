/*
 * Flushes TCP sessions, optionally sparing listed remote IPs, or flushes only those sessions owned
 * by the given executables.
 */
using System.Net;

namespace TordaRen.Service.Infrastructure;

internal interface ITcpSessionTerminator
{
    /// <summary>
    /// Passing null, which is the default, supplies no exclusion list.
    /// </summary>
    void FlushTcpSessions(IEnumerable<IPAddress>? excludedRemoteIps = null);

    void FlushTcpSessionsOwnedBy(IReadOnlyCollection<string> executablePaths);
}
