/*
 * Asynchronously answers whether the backend servers are available.
 */
namespace TordaRen.Core.Interfaces.Network;

public interface IBackendServersAvailabilityService
{
    Task<bool> AreBackendServersAvailableAsync();
}
