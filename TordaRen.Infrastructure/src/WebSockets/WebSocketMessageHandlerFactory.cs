/*
 * Returns the first injected handler whose Type equals the given string exactly, or null when no
 * handler matches.
 */
using System.Collections.Generic;
using System.Linq;
using TordaRen.Infrastructure.WebSockets.Abstract;

namespace TordaRen.Infrastructure.WebSockets;

public sealed class WebSocketMessageHandlerFactory(IEnumerable<IWebSocketMessageHandler> handlers)
{

    public IWebSocketMessageHandler GetHandler(string type)
    {
        return handlers.FirstOrDefault(h => h.Type == type);
    }
}
