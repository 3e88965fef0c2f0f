/*
 * Declares a single asynchronous authentication step for the WebSocket connection.
 */
namespace TordaRen.Core.Interfaces.WebSocket;

public interface IWebsocketConnectionService
{
    Task Authenticate();
}
