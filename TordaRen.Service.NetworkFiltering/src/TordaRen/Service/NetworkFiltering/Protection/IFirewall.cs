/*
 * Turns leak protection on with the given parameters, or turns it off.
 */
using TordaRen.Service.NetworkFiltering.Entities;

namespace TordaRen.Service.NetworkFiltering.Protection;

public interface IFirewall
{
    void EnableLeakProtection(FirewallParams firewallParams);
    void DisableLeakProtection();
}
