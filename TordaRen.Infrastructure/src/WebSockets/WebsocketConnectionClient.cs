/*
 * Keeps one client WebSocket connection to Host, reads whole JSON messages from it, and passes
 * each message's payload to a handler chosen by the message's type. Run starts a long-running loop
 * that calls Connect, then repeatedly calls Reconnect while the socket is not open and
 * ReceiveMessageAsync for one message, which ProcessMessage deserializes and dispatches. The
 * WebSocket property is shared state: Connect replaces it, Reconnect disposes it and sets it to
 * null, and the Stop setter aborts it. Most failures are reported through ConnectionEvent and
 * ErrorEvent rather than thrown to the caller.
 */
using System.Net.WebSockets;
using System.Text.Json;
using TordaRen.Contract.WebSocket.Responses;
using TordaRen.Infrastructure.WebSockets.Abstract;
using Microsoft.Extensions.Logging;
using TordaRen.Infrastructure.WebSockets.Events;
using ErrorEventArgs = TordaRen.Infrastructure.WebSockets.Events.ErrorEventArgs;

namespace TordaRen.Infrastructure.WebSockets;

public class WebsocketConnectionClient
{
    private readonly WebSocketMessageHandlerFactory _handlerFactory;
    private readonly ILogger<WebsocketConnectionService> _logger;
    private bool _stop;

    public string Name { get; set; }
    public ClientWebSocket WebSocket { get; set; }

    /// <summary>
    /// Setting true aborts and disposes the current socket, which ends the receive and reconnect
    /// loops; setting false only stores the flag and touches no socket.
    /// </summary>
    public bool Stop
    {
        get => _stop;
        set
        {
            _stop = value;
            if (!_stop || WebSocket == null) return;

            WebSocket.Abort();
            WebSocket.Dispose();
        }
    }

    public CancellationTokenSource Cts { get; set; }
    public Uri Host { get; set; }
    /// <summary>
    /// Sizes in bytes, read only when Connect builds a socket, so changes apply from the next
    /// connection on.
    /// </summary>
    public int SendBufferSize { get; set; } = 8192;
    public int RecvBufferSize { get; set; } = 8192;
    /// <summary>
    /// Milliseconds that Reconnect waits before each attempt, passed straight to Task.Delay.
    /// </summary>
    public int ConnectionRetryInterval { get; set; } = 3000;

    public WebsocketConnectionClient(string name, Uri hostUri, WebSocketMessageHandlerFactory handlerFactory,
        ILogger<WebsocketConnectionService> logger)
    {
        _handlerFactory = handlerFactory;
        _logger = logger;
        Name = name;
        Host = hostUri;
        Cts = new CancellationTokenSource();
        // The one-minute cancel belongs to this first source only; Run replaces Cts with a new
        // source.
        Cts.CancelAfter(TimeSpan.FromMinutes(1));
    }

    private async Task Connect()
    {
        WebSocket = new ClientWebSocket();
        // The receive size is given first; RecvBufferSize also sizes the read buffer in
        // ReceiveMessageAsync.
        WebSocket.Options.SetBuffer(RecvBufferSize, SendBufferSize);

        RaiseConnectionEvent(DateTime.Now, WebSocket.State, $"Connecting to {Host}");

        try
        {
            RaiseConnectionEvent(DateTime.Now, WebSocket.State, $"Connecting to {Host}");
            // With CancellationToken.None, the connect attempt cannot be cancelled through Cts or
            // Stop.
            await WebSocket.ConnectAsync(Host, CancellationToken.None).ConfigureAwait(false);

            if (WebSocket.State == WebSocketState.Open)
            {
                RaiseConnectedEvent(DateTime.Now, WebSocket.State, $"Connected to {Host}");
            }
            else
            {
                RaiseConnectionEvent(DateTime.Now, WebSocket.State, $"Connection failed. State: {WebSocket.State}");
            }
        }
        catch (Exception exc)
        {
            // Connect failures are logged and raised as events, not thrown, so callers learn the
            // outcome only from WebSocket.State.
            _logger.LogError(exc, $"Failed to connect to {Host}");

            RaiseConnectionEvent(DateTime.Now, WebSocket.State, "Connect():: " + exc.Message);
            RaiseErrorEvent(DateTime.Now, WebSocket.State, "Connect():: " + exc.Message);
        }
    }

    private async Task Reconnect()
    {
        _logger.LogInformation("The WebSocket connection is closed for " + Name);

        // Each pass waits, then disposes the old socket and builds a fresh one through Connect,
        // because a ClientWebSocket cannot be connected again once it has closed or failed.
        while (!Stop && WebSocket?.State != WebSocketState.Open)
        {
            _logger.LogInformation("Reconnect to the server for " + Name + " after 3 seconds...");
            RaiseConnectionEvent(DateTime.Now, WebSocketState.Connecting, $"Attempting to connect to {Host}");
            _logger.LogInformation($"Attempting to connect to {Host}");
            await Task.Delay(ConnectionRetryInterval);

            if (WebSocket != null)
            {
                WebSocket.Dispose();
                WebSocket = null;

                await Connect();
            }
        }
    }
    public async Task DisconnectAsync()
    {
        // Closes only an open socket and waits for the close handshake. Stop is not set here, so a
        // loop started by Run sees the socket is not open and reconnects.
        if (WebSocket?.State == WebSocketState.Open)
        {
            await WebSocket.CloseAsync(
                WebSocketCloseStatus.NormalClosure,
                "Client disconnecting",
                CancellationToken.None);
        }
    }
    public async Task Run()
    {
        var ct = CancellationToken.None;
        if (Cts != null)
        {
            // Linking to CancellationToken.None yields a source that only cancels by itself, so
            // the receive and send token no longer has the constructor's one-minute limit.
            Cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        }

        await Task.Factory.StartNew(async () =>
        {
            await Connect();
            // ct is always CancellationToken.None, so this loop ends only when Stop becomes true.
            while (!Stop && !ct.IsCancellationRequested)
            {
                try
                {
                    if (WebSocket.State != WebSocketState.Open)
                    {
                        await Reconnect()
                            .ConfigureAwait(false);
                    }

                    await ReceiveMessageAsync();
                }
                catch (WebSocketException wse)
                {
                    RaiseErrorEvent(DateTime.Now, WebSocket.State, wse.Message);
                    RaiseConnectionEvent(DateTime.Now, WebSocket.State, wse.Message);
                    // Only WebSocketException leads to a reconnect here; any other exception
                    // rethrown by ReceiveMessageAsync ends the loop's task.
                    await Reconnect().ConfigureAwait(false);
                }
            }
            _logger.LogInformation("Exit Task");

        }, ct, TaskCreationOptions.LongRunning, TaskScheduler.Default).ConfigureAwait(false);
    }
    public async Task SendMessage<T>(T message)
    {
        // Check if the WebSocket is connected
        if (WebSocket?.State != WebSocketState.Open)
        {
            _logger.LogInformation("WebSocket is not connected.");
            return;
        }
        try
        {
            // The whole message is sent as one text frame (endOfMessage true). Nothing is sent
            // when the socket is not open, and send errors are logged, not thrown.
            var messageBytes = JsonSerializer.SerializeToUtf8Bytes(message);

            await WebSocket.SendAsync(
                new ArraySegment<byte>(messageBytes),
                WebSocketMessageType.Text,
                true,
                Cts.Token);
        }
        catch (Exception exc)
        {
            _logger.LogError(exc, "Failed to send message.");
        }
    }
    private async Task ReceiveMessageAsync()
    {
        var readBuffer = new byte[RecvBufferSize];
        // Gathers the fragments of one message. The initial capacity is five buffers (40960 bytes
        // with the default 8192), and the stream grows past it if needed.
        using var messageStream = new MemoryStream(RecvBufferSize * 5);
        while (!Stop && !Cts.IsCancellationRequested)
        {
            try
            {
                var message = await WebSocket.ReceiveAsync(readBuffer.AsMemory(), Cts.Token);
                if (message.MessageType == WebSocketMessageType.Close)
                {
                    // A close frame ends this call without processing anything; Run then finds the
                    // socket not open and calls Reconnect.
                    return;
                }

                if (message.Count > 0)
                {
                    messageStream.Write(readBuffer, 0, message.Count);
                }
                // Each call handles at most one message: after the last fragment, the stream is
                // rewound and processed, and the method returns.
                if (message.EndOfMessage)
                {
                    messageStream.Position = 0; // Reset stream for reading
                    await ProcessMessage(messageStream);
                    return;
                }
            }
            catch (Exception ex)
            {
                RaiseErrorEvent(DateTime.Now, WebSocket.State, "Exception in ReceiveMessageAsync: " + ex.Message);
                // Rethrown so that Run can tell socket errors, which lead to a reconnect, apart
                // from other errors.
                throw;
            }
        }
    }
    private async Task ProcessMessage(MemoryStream messageStream)
    {
            try
            {
                // The stream holds exactly one complete message, so deserialization reads from its
                // start to its end.
                var response = JsonSerializer.Deserialize<WebSocketResponse>(messageStream);

                if (response == null)
                {
                    _logger.LogWarning("Invalid web socket response");
                    return;
                }

                var handler = _handlerFactory.GetHandler(response.Type);

                if (handler != null)
                {
                    _logger.LogInformation(
                        "Processing web socket message with {HandlerTypeName}",
                        handler.GetType().Name);

                    await handler.Handle(response.Payload);
                }
                else
                {
                    _logger.LogWarning(
                        "Unknown web socket message type: {MessageType}",
                        response.Type);
                }
            }
            catch (Exception ex)
            {
                // Errors from deserializing or handling are reported here and swallowed, so one
                // bad message does not stop the receive loop.
                RaiseErrorEvent(DateTime.Now, WebSocket.State, "Error processing WebSocket message: " + ex.Message);
            }
    }
        
    #region Events
    public event EventHandler<ConnectionEventArgs> ConnectedEvent;
    public event EventHandler<ConnectionEventArgs> ConnectionEvent;
    public event EventHandler<ErrorEventArgs> ErrorEvent;
    protected void RaiseConnectionEvent(DateTime timestamp, WebSocketState state, string message)
    {
        var args = new ConnectionEventArgs
        {
            TimeStamp = timestamp,
            State = state,
            StatusText = message
        };
        // Subscribers run synchronously on the thread that raised the event, which is often the
        // receive loop's thread, so a slow handler delays reading.
        ConnectionEvent?.Invoke(this, args);
    }
    protected void RaiseConnectedEvent(DateTime timestamp, WebSocketState state, string message)
    {
        var args = new ConnectionEventArgs
        {
            TimeStamp = timestamp,
            State = state,
            StatusText = message
        };
        ConnectedEvent?.Invoke(this, args);
    }
    protected void RaiseErrorEvent(DateTime timestamp, WebSocketState state, string errorMsg)
    {
        var args = new ErrorEventArgs
        {
            ErrorDetails = errorMsg,
            TimeStamp = timestamp,
            ClientWebSocketState = state
        };
        ErrorEvent?.Invoke(this, args);
    }

    #endregion
}
