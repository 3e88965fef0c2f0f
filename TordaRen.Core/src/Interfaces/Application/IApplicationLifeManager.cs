/*
 * Raises a shutdown-request event and offers a method to shut down the app.
 */
namespace TordaRen.Core.Interfaces.Application;

public interface IApplicationLifeManager
{
    event EventHandler<EventArgs> ApplicationShutdownRequested;
    void ShutdownApp();
}
