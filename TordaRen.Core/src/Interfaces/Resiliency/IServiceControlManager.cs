/*
 * Declares one asynchronous start attempt that returns a boolean result.
 */
namespace TordaRen.Core.Interfaces.Resiliency;

public interface IServiceControlManager
{
    Task<bool> TryStart();
}
