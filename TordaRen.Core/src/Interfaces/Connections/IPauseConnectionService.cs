/*
 * Pauses the connection for a duration, resumes it, and accepts a DC update notice.
 */
namespace TordaRen.Core.Interfaces.Connections;

public interface IPauseConnectionService
{
    Task PauseConnection(TimeSpan pauseTime);
    Task ResumeConnection();
    void NotifyOfDCUpdate();
}
