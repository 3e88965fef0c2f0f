/*
 * Byte weights that FilterEngine.CreateFilter stores as a FWP_UINT8 filter weight. Within one
 * sublayer WFP evaluates higher weights first, and constants with the same value share a rank.
 */
namespace TordaRen.Service.NetworkFiltering.Configuration;

static class FilterWeights
{
    public const byte LayerFilterWeight = 1;

    // Network related
    public const byte ServerAddressFilterWeight = 1;
    // Loopback
    public const byte LoopbackFilterWeight = 2;
    public const byte PrivateNetworkFilterWeight = 2;

    // Hard block
    public const byte BlockDnsFilterWeight = 3;
    public const byte BlockLlmnrFilterWeight = 3;

    // Softblock or no protect - app, dhcp
    public const byte AppFilterWeight = 4;
    public const byte DnsFilterWeight = 4;
    public const byte DhcpFilterWeight = 4;
    public const byte NetworkInterfaceFilterWeight = 4;
    public const byte SplitTunnelingFilterWeight = 4;

    public const byte DnsProtectCalloutWeight = 5;

    /// <summary>
    /// This is the highest value listed, so it ranks above every other weight here.
    /// </summary>
    public const byte SoftBlockWeight = 6;
}
