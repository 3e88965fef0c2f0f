/*
 * Exposes the client's current IP address as a read-only string.
 */
namespace TordaRen.Core.Interfaces.Network;

public interface IClientIpService
{
    public string CurrentIp { get; }
}
