using System;
using System.Threading.Tasks;
using TordaRen.Contract.Messages;
using TordaRen.Contract.WebSocket.Requests;
using TordaRen.Common.Extensions;
using TordaRen.Core.Interfaces;
using TordaRen.Core.Interfaces.Authentication;
using TordaRen.Core.Interfaces.WebSocket;
using TordaRen.Infrastructure.WebSockets.Events;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.WebSockets;

/// <summary>
/// Implementation of the WebSocket connection service.
/// </summary>
public class WebsocketConnectionService : IWebsocketConnectionService, ITokenUpdatedAware, IRecipient<UserAuthStateChangedMessage>
{
    private readonly IUserAuthInfoStorage _userAuthInfoStorage;
    private readonly ILogger<WebsocketConnectionService> _logger;
    private readonly WebsocketConnectionClient _client;

    /// <summary>
    /// Initializes a new instance of the <see cref="WebsocketConnectionService"/> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    /// <param name="handlerFactory">The message handler factory.</param>
    /// <param name="userAuthInfoStorage">The user authentication information storage.</param>
    /// <param name="appConfig">The application configuration.</param>
    public WebsocketConnectionService(
        ILogger<WebsocketConnectionService> logger,
        WebSocketMessageHandlerFactory handlerFactory,
        IUserAuthInfoStorage userAuthInfoStorage,
        IAppConfiguration appConfig)
    {
        _userAuthInfoStorage = userAuthInfoStorage;
        _logger = logger;
        var address = new Uri(appConfig.HttpOptions.WebSocketBaseAddress);
        // The client is built here, before events are wired, so handlers attach to this exact
        // instance and no later connection goes unauthenticated.
        _client = new WebsocketConnectionClient("TordaRenVPN", address, handlerFactory, _logger);

        SubscribeToEvents();
    }

    /// <summary>
    /// Handles authentication state changes.
    /// </summary>
    /// <param name="message">The user authentication state message.</param>
    public void Receive(UserAuthStateChangedMessage message)
    {
        if (message.IsLoggedIn)
        {
            // Fire-and-forget: the messenger callback cannot await, so failures are only logged
            // through SafeIgnore.
            _client.Run().SafeIgnore(_logger);
        }
        else
        {
            _client.DisconnectAsync().SafeIgnore(_logger);
        }
    }

    /// <summary>
    /// Called when the authentication token is refreshed.
    /// </summary>
    public async Task OnTokeRefreshedAsync()
    {
        // A refreshed token is pushed over the open socket so the server keeps accepting it after
        // the old one expires.
        await Authenticate();
    }

    /// <summary>
    /// Authenticates the WebSocket connection with the current user's token.
    /// </summary>
    public async Task Authenticate()
    {
        var token = _userAuthInfoStorage.GetAuthToken();
        // Without a stored token, nothing is sent and the socket stays unauthenticated until a
        // later refresh or reconnect.
        if (token is null)
        {
            return;
        }

        // Only the access token is sent; the refresh token stays local.
        var payload = new AccessTokenMessage { AccessToken = token.AccessToken }; // Currently only access token is needed
        await _client.SendMessage(payload);
    }

    /// <summary>
    /// Subscribes to WebSocket client events.
    /// </summary>
    private void SubscribeToEvents()
    {
        _client.ConnectedEvent += (_, args) =>
        {
            _logger.LogInformation($"[WebSocket.Connected] {args.TimeStamp}: {args.StatusText} (State: {args.State})");

            // Every (re)connect must resend the token, since the server sees each new socket as
            // anonymous; run off the event thread so a slow send cannot block the client.
            _ = Task.Run(Authenticate);
        };

        _client.ConnectionEvent += (_, args) =>
        {
            _logger.LogInformation($"[WebSocket.Connection] {args.TimeStamp}: {args.StatusText} (State: {args.State})");
        };

        _client.ErrorEvent += (_, args) =>
        {
            _logger.LogInformation($"[WebSocket.Error] {args.TimeStamp}: {args.ErrorDetails} (State: {args.ClientWebSocketState})");
        };
    }
}
