/*
 * Declares a lookup for the VPN network interface, which may yield null.
 */
using System.Net.NetworkInformation;

namespace TordaRen.Service.Features.KillSwitch;

public interface IVpnAdapterResolver
{
    NetworkInterface? FindAdapter();
}
