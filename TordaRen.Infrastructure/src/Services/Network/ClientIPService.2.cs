/*
 * Fetches the client's public IP after the VPN reports Connected, and again when internet access
 * returns after a failed fetch. It publishes the result, null on failure, as a
 * ClientIPUpdatedMessage on a background thread. Fetches run one at a time under an async lock,
 * and each new fetch first cancels the request still in flight.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using TordaRen.Common.Concurrency;
using TordaRen.Common.Extensions;
using TordaRen.Contract.Messages;
using TordaRen.Contract.Response;
using TordaRen.Core.Extensions;
using TordaRen.Core.Interfaces.Http.WebApi;

namespace TordaRen.Infrastructure.Services.Network;

public sealed class ClientIPService : IRecipient<VpnConnectionChangedMessage>,
    IRecipient<NetworkConnectionStatusChangedMessage>
{
    private readonly IWebInternalService _webInternalService;
    private readonly IMessenger _messenger;
    private readonly ILogger<ClientIPService> _logger;
    private readonly AsyncLock _requestLock;

    private CancellationTokenSource? _previousRequestCts;
    /// <summary>
    /// True after a fetch ended without an IP. The next message reporting internet access clears it
    /// and retries once.
    /// </summary>
    private bool _lastIpFetchFailed;

    public ClientIPService(IWebInternalService webInternalService,
        IMessenger messenger,
        ILogger<ClientIPService> logger)
    {
        _webInternalService = webInternalService;
        _messenger = messenger;
        _logger = logger;
        _requestLock = new AsyncLock();
    }

    public void Receive(VpnConnectionChangedMessage message)
    {
        if (message.Status == TordaRen.VPN.Contract.Enums.VpnConnectionStatus.Connected)
        {
            UpdateClientIPAsync().SafeIgnore(_logger);
        }
    }

    public void Receive(NetworkConnectionStatusChangedMessage message)
    {
        // On reconnect attempt previously failed ip fetch.
        if (_lastIpFetchFailed && message.HasInternetAccess)
        {
            _lastIpFetchFailed = false;
            UpdateClientIPAsync().SafeIgnore(_logger);
        }
    }

    private async Task UpdateClientIPAsync()
    {
        string? ip = null;

        try
        {
            ip = await FetchClientIPAsync().ConfigureAwait(false);
            _logger.LogInformation("Updating client IP");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // OperationCanceledException is excluded from this catch. A fetch cancelled by a newer
            // one therefore leaves the method without publishing, and the newer fetch publishes
            // instead.
            _logger.LogWarning(ex, "Failed to update client IP");
        }

        _lastIpFetchFailed = ip is null;
        _messenger.SendOnBackgroundThread(new ClientIPUpdatedMessage(ip));
    }

    private async Task<string> FetchClientIPAsync()
    {
        // Cancelled before waiting on the lock, so an older request holding the lock can abort and
        // release it sooner.
        _previousRequestCts?.Cancel();
        using (await _requestLock.LockAsync())
        {
            _previousRequestCts = new CancellationTokenSource();
            IpResponse ip = await _webInternalService.GetClientIP(_previousRequestCts.Token).ConfigureAwait(false);
            // Cleared after a completed request so the next fetch has nothing to cancel.
            _previousRequestCts = null;

            return ip.IP;
        }
    }
}
