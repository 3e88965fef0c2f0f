using System.IO;
using System.Net.WebSockets;

namespace TordaRen.Infrastructure.WebSockets;

/// <summary>
/// The push channel's client socket: whole messages in, the close handshake answered.
/// </summary>
internal sealed class ApplicationClientWebSocket : IDisposable
{
    private const int ReceiveChunkSize = 4096;
    private readonly ClientWebSocket _socket;

    private ApplicationClientWebSocket(ClientWebSocket socket)
    {
        _socket = socket;
    }

    public WebSocketState State => _socket.State;

    public static async Task<ApplicationClientWebSocket> CreateConnectedWebSocket(Uri uri, CancellationToken ct)
    {
        var socket = new ClientWebSocket();
        try
        {
            await socket.ConnectAsync(uri, ct).ConfigureAwait(false);
            return new ApplicationClientWebSocket(socket);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    public ValueTask SendAsync(ReadOnlyMemory<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken ct)
        => _socket.SendAsync(buffer, messageType, endOfMessage, ct);

    /// <summary>
    /// Reads one whole message into a stream positioned at its start; null when the server closes.
    /// </summary>
    public async Task<MemoryStream?> ReceiveMessageMemoryStream(CancellationToken ct)
    {
        var stream = new MemoryStream();
        var buffer = new byte[ReceiveChunkSize];
        ValueWebSocketReceiveResult result;
        do
        {
            result = await _socket.ReceiveAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await stream.DisposeAsync().ConfigureAwait(false);
                return null;
            }

            stream.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);

        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// Answers the server's close frame.
    /// </summary>
    public Task SendCloseBack()
        => _socket.State == WebSocketState.CloseReceived
            ? _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None)
            : Task.CompletedTask;

    public void Dispose() => _socket.Dispose();
}
