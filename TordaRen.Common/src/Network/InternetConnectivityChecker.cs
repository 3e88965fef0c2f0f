using System.Net;
using System.Net.NetworkInformation;

namespace TordaRen.Common.Network;

/// <summary>
/// Probes whether the internet can be reached: a quick check (an interface is up and a probe host resolves)
/// and HTTP checks against the connectivity-check endpoints that operating systems use for the same purpose.
/// </summary>
public static class InternetConnectivityChecker
{
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan WaitPollInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The probe endpoints; each answers a plain GET with 204 or 200 and a tiny body. A setting, so a
    /// machine without internet access (a test run) can point it at a local endpoint.
    /// </summary>
    public static Uri[] HttpProbes { get; set; } =
    [
        new("http://connectivitycheck.gstatic.com/generate_204"),
        new("http://www.msftconnecttest.com/connecttest.txt"),
        new("http://cp.cloudflare.com/generate_204"),
    ];

    private static readonly HttpClient Http = new(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false })
    {
        Timeout = ProbeTimeout
    };

    /// <summary>True when a network interface is up and the first probe host resolves.</summary>
    public static async Task<bool> CheckReachabilityAsync(CancellationToken ct)
    {
        if (!NetworkInterface.GetIsNetworkAvailable())
            return false;

        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(ProbeTimeout);
            var addresses = await Dns.GetHostAddressesAsync(HttpProbes[0].Host, timeout.Token).ConfigureAwait(false);
            return addresses.Length > 0;
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>True when the first HTTP probe answers with success.</summary>
    public static Task<bool> CheckHttpReachabilityAsync(CancellationToken ct) => ProbeAsync(HttpProbes[0], ct);

    /// <summary>True when any HTTP probe answers with success; all are asked at once.</summary>
    public static async Task<bool> CheckHttpReachabilityInParallelAsync(CancellationToken ct)
    {
        var results = await Task.WhenAll(HttpProbes.Select(probe => ProbeAsync(probe, ct))).ConfigureAwait(false);
        return results.Any(reachable => reachable);
    }

    /// <summary>Returns once the quick check succeeds; waits as long as it takes.</summary>
    public static async Task WaitForNetworkAsync(CancellationToken ct)
    {
        while (!await CheckReachabilityAsync(ct).ConfigureAwait(false))
            await Task.Delay(WaitPollInterval, ct).ConfigureAwait(false);
    }

    /// <summary>Waits for the quick check to succeed; false when <paramref name="timeout"/> passes first.</summary>
    public static async Task<bool> WaitForNetworkAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        try
        {
            await WaitForNetworkAsync(timeoutCts.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return false;
        }
    }

    private static async Task<bool> ProbeAsync(Uri probe, CancellationToken ct)
    {
        try
        {
            using var response = await Http.GetAsync(probe, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            return response.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.OK;
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return false;
        }
    }
}
