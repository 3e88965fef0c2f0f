/*
 * A handler exposes its message type and handles a string payload asynchronously.
 */
using System.Threading.Tasks;

namespace TordaRen.Infrastructure.WebSockets.Abstract;

public interface IWebSocketMessageHandler
{
  string Type { get; }
  Task Handle(string payload);
}
