/*
 * Applies exclude or include-physical split-tunnel bypass filters, optionally persistent, and
 * clears them.
 */
namespace TordaRen.Service.NetworkFiltering.SplitTunneling;

public interface ISplitTunnelWfpBypass
{
    void ApplyExcludeBypass(SplitTunnelWfpPlan plan, bool persistent);
    void ApplyIncludePhysicalBypass(uint physicalIfIndex, bool persistent);
    void Clear();
}
