namespace TordaRen.Service.Features.SplitTunneling.PerApp;

internal interface ISplitTunnelAppEnforcer
{
    /// <summary>
    /// Re-reads the current split tunnelling settings and applies them.
    /// </summary>
    void ApplySettings();

    void OnVpnConnecting();

    void OnVpnConnected(uint physicalIpV4, ulong tunnelAdapterLuid);

    void OnVpnDisconnected();
}
