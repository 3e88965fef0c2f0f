using System.Net.Sockets;

namespace TordaRen.Infrastructure.Http;

/// <summary>
/// Which failures of a request to one gateway let the request move on to another gateway.
/// </summary>
internal static class TimeoutRetryPolicy
{
    /// <summary>
    /// Transport failures, timeouts and 5xx replies (thrown as HttpRequestException) move on;
    /// cancellation by the caller and anything else does not.
    /// </summary>
    public static bool CanReach(Exception exception) => exception is HttpRequestException
        or TimeoutException
        or IOException
        or SocketException;
}
