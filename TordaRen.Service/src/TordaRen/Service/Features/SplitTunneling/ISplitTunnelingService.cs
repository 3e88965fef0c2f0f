namespace TordaRen.Service.Features.SplitTunneling;

public interface ISplitTunnelingService
{
    /// <summary>
    /// Applies changes to the split tunneling configuration.
    /// </summary>
    public void ApplySplitTunnelingSettings();
}
