/*
 * Offers a shutdown call and an event that announces a shutdown request.
 */
namespace TordaRen.Core.Interfaces;

public interface IApplicationLifeManager
{
    event EventHandler<EventArgs> ApplicationShutdownRequested;
    void ShutdownApp();
}
