using System.Collections.Immutable;

namespace TordaRen.Rpc.Contracts;

/// <summary>
/// The settings the service applies: crash reports, kill switch, split tunnelling.
/// </summary>
public interface ISettingsRpc
{
    Task SetCrashReportEnabled(bool isEnabled, CancellationToken cancellationToken);
    Task SetKillSwitchEnabled(bool isEnabled, CancellationToken cancellationToken);
    Task SetSplitTunnelingEnabled(bool isEnabled, CancellationToken cancellationToken);
    Task SetSplitTunnelingApps(ImmutableArray<string> appPaths, CancellationToken cancellationToken);
    Task SetSplitTunnelingIps(ImmutableArray<string> ips, CancellationToken cancellationToken);
}
