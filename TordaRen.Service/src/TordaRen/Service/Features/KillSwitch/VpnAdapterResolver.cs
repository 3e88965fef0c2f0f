/*
 * Finds the network interface whose Id matches the build-time IKEv2 adapter GUID, logging an error
 * and returning null when none matches.
 */
using System.Net.NetworkInformation;

using TordaRen.Build.Variables;

using Microsoft.Extensions.Logging;

namespace TordaRen.Service.Features.KillSwitch;

internal sealed class VpnAdapterResolver(ILogger<KillSwitchService> logger) : IVpnAdapterResolver
{
    public NetworkInterface? FindAdapter()
    {
        // The Id is compared as braced "B" GUID text, ignoring case.
        NetworkInterface? adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => string.Equals(x.Id, BuildConfig.Ikev2AdapterGuid.ToString("B"), StringComparison.OrdinalIgnoreCase));

        if (adapter is null)
            logger.LogError("Unable to find IKEV2 adapter.");

        return adapter;
    }
}
