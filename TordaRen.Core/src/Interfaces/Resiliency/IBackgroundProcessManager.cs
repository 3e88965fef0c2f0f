/*
 * Starts the service asynchronously and reports whether background processes are closing.
 */
namespace TordaRen.Core.Interfaces.Resiliency;

public interface IBackgroundProcessManager
{
    bool IsBackgroundProcessesClosing { get; }
    Task StartService();
}
