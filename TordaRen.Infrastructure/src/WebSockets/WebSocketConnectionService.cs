/*
 * Keeps one authenticated web socket to the backend running while the user is logged in and the
 * VPN tunnel is steady, and passes each incoming message to the handler registered for its type.
 * Messenger notices for login, token, network and VPN changes either stop the running host or stop
 * it and start a new one. Each run connects, sends the access token, reads messages until the
 * socket closes, and retries every five seconds. Without internet a run exits and sets a flag, so
 * the next connectivity notice restarts it.
 */
using TordaRen.Common;
using TordaRen.Common.Extensions;
using TordaRen.Contract;
using TordaRen.Contract.Entities.Authentication;
using TordaRen.Contract.Messages;
using TordaRen.Contract.WebSocket.Requests;
using TordaRen.Contract.WebSocket.Responses;
using TordaRen.Core.Interfaces.Authentication;
using TordaRen.Core.Interfaces.Configuration;
using TordaRen.Core.Interfaces.Connections;
using TordaRen.Infrastructure.WebSockets.Abstract;
using TordaRen.Rpc.Contract.Enums;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using System.Collections.Frozen;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;

namespace TordaRen.Infrastructure.WebSockets;

public sealed class WebSocketConnectionService(
    IAppConfiguration appConfig,
    IUserAuthInfoStorage userAuthInfoStorage,
    IEnumerable<IWebSocketMessageHandler> handlers,
    INetworkConnectionStatusService networkStatus,
    ILogger<WebSocketConnectionService> logger
) : IRecipient<UserAuthStateChangedMessage>,
    IRecipient<RefreshTokenUpdatedMessage>,
    IRecipient<NetworkConnectionStatusChangedMessage>,
    IRecipient<VpnConnectionChangedMessage>
{
    private static readonly TimeSpan ConnectionRetryInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Keyed by each handler's Type string. ToFrozenDictionary throws at construction if two
    /// handlers share a type.
    /// </summary>
    private readonly FrozenDictionary<string, IWebSocketMessageHandler> _handlers = handlers.ToFrozenDictionary(h => h.Type);

    private readonly Uri _connectionHost = new(appConfig.HttpOptions.WebSocketBaseAddress);
    /// <summary>
    /// Shared by every run. Both StartListeningCancelPrevious and Stop go through it, and that is
    /// how a new start or a stop ends the current loop.
    /// </summary>
    private readonly ExclusiveTokenSource _cts = new();

    /// <summary>
    /// Written by the messenger callbacks and read by the listening loop, which runs on its own
    /// task.
    /// </summary>
    private volatile bool _hasInternetAccess;
    /// <summary>
    /// Set when a run found no internet, and cleared by the first later network notice that reports
    /// access.
    /// </summary>
    private volatile bool _startListeningWhenInternetArrives;

    public void Receive(UserAuthStateChangedMessage message)
    {
        if(message.IsLoggedIn)
        {
            StartListeningCancelPrevious();
        }
        else
        {
            // Logging out cancels the running loop without starting a new one.
            Stop();
        }
    }

    public void Receive(RefreshTokenUpdatedMessage message)
    {
        // Refresh token changed but still logged in - restart with new token
        StartListeningCancelPrevious();
    }

    public void Receive(NetworkConnectionStatusChangedMessage message)
    {
        _hasInternetAccess = message.HasInternetAccess;

        // Losing internet only records false. Regaining it restarts the host only if an earlier
        // run parked.
        if(!_hasInternetAccess || !_startListeningWhenInternetArrives)
        {
            return;
        }

        _startListeningWhenInternetArrives = false;
        logger.LogInformation("Starting web socket host since internet is now available");
        StartListeningCancelPrevious();
    }

    public void Receive(VpnConnectionChangedMessage message)
    {
        switch(message.Status)
        {
            case VpnConnectionStatus.Connecting:
            case VpnConnectionStatus.Disconnecting:
                // While the tunnel is changing, the socket is dropped and any parked restart is
                // cleared. The Connected or Disconnected notice then starts a new run; other
                // statuses leave the socket alone.
                _startListeningWhenInternetArrives = false;
                Stop();
                break;
            case VpnConnectionStatus.Disconnected:
            case VpnConnectionStatus.Connected:
                StartListeningCancelPrevious();
                break;
        }
    }

    private void StartListeningCancelPrevious()
    {
        // The previous run is cancelled before the new one starts, so only the newest run holds a
        // live token.
        CancellationToken ct = _cts.CancelAndGetFreshToken();
        StartListening(ct);
    }

    /// <summary>
    /// LongRunning gives the loop its own thread, and Unwrap makes the task follow the async loop
    /// itself. SafeIgnore gets the logger and LogLevel.Error for failures of this task, which no
    /// caller awaits.
    /// </summary>
    private void StartListening(CancellationToken ct)
    {
        // no point in awaiting this, this method should return as soon as possible.
        Task.Factory.StartNew(() => RunListeningHost(ct), TaskCreationOptions.LongRunning)
            .Unwrap()
            .SafeIgnore(logger, LogLevel.Error);
    }

    private async Task RunListeningHost(CancellationToken ct)
    {
        while(!ct.IsCancellationRequested)
        {
            // Goes by the flag from the last network notice. With no internet the loop ends
            // instead of polling.
            if(!_hasInternetAccess)
            {
                ParkUntilInternetArrives();
                return;
            }

            ApplicationClientWebSocket? webSocket = null;

            try
            {
                // A second, live check. If it returns false, the loop goes straight to the retry
                // delay.
                if(await networkStatus.ValidateHasInternetAccess(ct)
                    .ConfigureAwait(false))
                {
                    webSocket = await ApplicationClientWebSocket.CreateConnectedWebSocket(_connectionHost, ct).ConfigureAwait(false);
                    logger.LogInformation("Successfully connected to a web socket");

                    // The access token is the first message sent, and messages are read only after
                    // it.
                    await Authenticate(webSocket, ct).ConfigureAwait(false);
                    logger.LogInformation("Successfully authenticated web socket");

                    await RunReceiveMessagesLoop(webSocket, ct).ConfigureAwait(false);
                }
            }
            catch(OperationCanceledException)
            {
                // Cancellation ends the loop, and the finally block still disposes the socket.
                break;
            }
            catch(Exception e) when(IsTcpFlushReset(e))
            {
                // A reset during a tunnel change is logged at Information and retried like any
                // other error.
                logger.LogInformation("Web socket connection reset by a tunnel change");
            }
            catch(Exception e)
            {
                logger.LogWarning(e, "Error in the web socket listening host");
            }
            finally
            {
                // even though there's a parent scope that performs cleanup on access token changed or token refresh, 
                // dispose this one if error'd
                webSocket?.Dispose();
            }

            logger.LogInformation("Restarting web socket listening host in {RetryInterval}", ConnectionRetryInterval);
            // SuppressThrowing lets a cancelled delay return normally. The while condition then
            // sees the cancellation, so a stop during the 5 s wait ends the loop at once.
            await Task.Delay(ConnectionRetryInterval, ct).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            webSocket = null;
        }
    }

    // No internet: exit cleanly until the network status service reports connectivity again.
    private void ParkUntilInternetArrives()
    {
        logger.LogInformation("Memorizing to start web socket host when internet becomes available");
        _startListeningWhenInternetArrives = true;
    }

    // A connection reset anywhere in the exception chain is expected during a tunnel change.
    internal static bool IsTcpFlushReset(Exception exception)
    {
        // Follows the InnerException chain, so an IOException wrapping a SocketException with
        // ConnectionReset gives true. Only InnerException is followed.
        for(Exception? e = exception; e != null; e = e.InnerException)
        {
            if(e is SocketException { SocketErrorCode: SocketError.ConnectionReset })
            {
                return true;
            }
        }

        return false;
    }

    private async Task Authenticate(ApplicationClientWebSocket webSocket, CancellationToken ct)
    {
        Token? authToken = userAuthInfoStorage.GetAuthToken();

        // With no stored token the run ends as a cancellation, so RunListeningHost exits without
        // retrying.
        if(authToken == null)
        {
            throw new OperationCanceledException();
        }

        AccessTokenMessage message = new()
        {
            AccessToken = authToken.AccessToken
        };

        byte[] utf8Bytes = JsonSerializer.SerializeToUtf8Bytes(message);

        // Sent as one complete UTF-8 text frame.
        await webSocket.SendAsync(utf8Bytes.AsMemory(), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
    }

    private async Task RunReceiveMessagesLoop(ApplicationClientWebSocket webSocket, CancellationToken ct)
    {
        // Runs until the socket leaves the Open state or the server closes it.
        while(webSocket.State == WebSocketState.Open)
        {
            using MemoryStream? ms = await webSocket.ReceiveMessageMemoryStream(ct).ConfigureAwait(false);

            // A null stream means the server closed the socket. The close is answered and the loop
            // ends, so the host goes into its retry delay.
            if(ms != null)
            {
                // Messages are processed one at a time, so a slow handler holds up reading the
                // next message.
                await ProcessMessage(ms).ConfigureAwait(false);
            }
            else
            {
                await webSocket.SendCloseBack().ConfigureAwait(false);
                break;
            }
        }
    }

    private async Task ProcessMessage(MemoryStream messageStream)
    {
        try
        {
            // Each message is read as a WebSocketResponse whose Type picks the handler and whose
            // Payload string is passed to it.
            WebSocketResponse deserialized = JsonSerializer.Deserialize<WebSocketResponse>(messageStream)!;
            if(_handlers.TryGetValue(deserialized.Type, out IWebSocketMessageHandler? handler))
            {
                logger.LogInformation("Processing web socket message with {HandlerTypeName}", handler.GetType().Name);
                await handler.Handle(deserialized.Payload).ConfigureAwait(false);
            }
            else
            {
                logger.LogWarning("Unknown web socket message type: {MessageType}", deserialized.Type);
            }
        }
        catch (Exception e)
        {
            // Catching here keeps one bad message or failing handler from ending the receive loop.
            logger.LogError(e, "Error while processing web socket message");
        }
    }

    private void Stop()
    {
        // Cancels without issuing a new token, so no run is active until the next start.
        _cts.Cancel();
    }
}
