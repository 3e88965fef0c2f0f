using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using TordaRen.Common;
using TordaRen.Common.Concurrency;
using TordaRen.Core.Interfaces.Http;
using TordaRen.Rpc.Contract.Enums;

namespace TordaRen.Infrastructure.Services.Network;

public sealed partial class ClientIpService
{
    private readonly IWebApiService _webApiService;
    private readonly IMessenger _messenger;
    private readonly ILogger<ClientIpService> _logger;
    private readonly AsyncLock _requestLock;
    private readonly ExclusiveTokenSource _fetchCts;
    private VpnConnectionStatus _vpnStatus;
    private bool _lastIpFetchFailed;

    /// <summary>
    /// The last looked-up public IP; null until a lookup succeeds or after one fails.
    /// </summary>
    public string CurrentIp { get; private set; }
}
