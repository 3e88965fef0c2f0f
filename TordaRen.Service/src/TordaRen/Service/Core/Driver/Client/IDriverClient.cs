using TordaRen.Common.Enums;
using TordaRen.Service.Core.Common.Models;

namespace TordaRen.Service.Core.Driver.Client;

public interface IDriverClient : IDisposable
{
    /// <summary>
    /// The physical IPv4 address is passed in host byte order.
    /// </summary>
    public void SetConfig(IReadOnlyList<NtAppPath> apps, SplitTunnelingMode mode, uint physicalIpV4HostOrder, ulong tunnelAdapterLuid);

    public void ClearConfiguration();
}
