using TordaRen.Core.Interfaces.VPN;

namespace TordaRen.Infrastructure.Services.VPN;

public sealed partial class VpnConnectionManager
{
    /// <summary>
    /// Set when a pipeline reports success or a running tunnel is adopted, and cleared on
    /// Disconnected or Error, so null means no session this manager knows of is live.
    /// </summary>
    public VpnConnectionContext? CurrentConnectionContext { get; private set; }
}
