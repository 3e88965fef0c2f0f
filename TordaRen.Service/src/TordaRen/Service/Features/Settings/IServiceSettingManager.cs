using TordaRen.Common.Enums;
using System.Collections.Immutable;

namespace TordaRen.Service.Features.Settings;

public interface IServiceSettingManager
{
    public bool SendCrashReports { get; set; }

    public bool KillSwitchEnabled { get; set; }

    public bool SplitTunnelingEnabled { get; set; }

    /// <summary>
    /// Read-only here, unlike the other split tunnelling settings.
    /// </summary>
    public SplitTunnelingMode SplitTunnelingMode { get; }

    /// <summary>
    /// Immutable arrays, so readers never see a list change under them.
    /// </summary>
    public ImmutableArray<string> SplitTunnelingExcludedApps { get; set; }

    public ImmutableArray<string> SplitTunnelingIps { get; set; }
}
