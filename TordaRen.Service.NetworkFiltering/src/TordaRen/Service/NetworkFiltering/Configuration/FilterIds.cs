/*
 * Fixed GUID keys for WFP filters, grouped by purpose, with separate IPv4 and IPv6 keys where a
 * rule exists for both families, because a WFP filter lives in exactly one layer. A key that stays
 * the same across runs lets FilterEngine.DeleteFiltersIfExist remove a filter by key even after
 * the process that added it is gone. Each key must be unique, because adding a second filter under
 * a key already in use returns FWP_E_ALREADY_EXISTS.
 */
using System;

namespace TordaRen.Service.NetworkFiltering.Configuration;

static class FilterIds
{
    // Top filters
    public static readonly Guid PermitAppV4Id = Guid.Parse("{6775C46F-4D3F-4D55-BFB2-573E7F537A27}");
    public static readonly Guid PermitAppV6Id = Guid.Parse("{1A23C81C-2762-42A5-B489-151CD55D1E04}");
    public static readonly Guid PermitAppServiceV4Id = Guid.Parse("{1E2CADDA-F52C-4645-B17C-07057FF200FF}");
    public static readonly Guid PermitAppServiceV6Id = Guid.Parse("{D6F0D7AB-29DD-454E-934D-5FDE4398F206}");
    public static readonly Guid PermitAppLauncherV4Id = Guid.Parse("{79156001-13E2-48C8-B247-7AAE3D9D1F60}");
    public static readonly Guid PermitAppLauncherV6Id = Guid.Parse("{840E5BBA-6048-457B-BBB5-F47239BFF3D0}");

    /// <summary>
    /// These block keys are separate from the permit keys, so each rule can be added or deleted on
    /// its own.
    /// </summary>
    public static readonly Guid BlockIPV4Id = Guid.Parse("{D80963DA-B115-45E5-9E52-5245B85F2303}");
    public static readonly Guid BlockIPV6Id = Guid.Parse("{3FFB440B-7E65-4EE5-B835-C633CC525F53}");

    // Additional top filters
    public static readonly Guid PermitVPNTunnelV4Id = Guid.Parse("{FDF0C170-C778-41E9-8BD6-1520F4FBBC83}");
    public static readonly Guid PermitVPNTunnelV6Id = Guid.Parse("{205774AE-2142-4AE2-9226-D4C76E093E49}");

    // Low priority filters
    public static readonly Guid PermitServerAddressId = Guid.Parse("{35F30EF5-6597-46A1-BBBD-85D93A146998}");
    public static readonly Guid PermitIPV4LoopbackId = Guid.Parse("{AC468FEA-143F-4A09-893B-C106E37F7BBE}");
    public static readonly Guid PermitIPV6LoopbackId = Guid.Parse("{5B545AC1-16E1-456D-BD37-3001A7AECD07}");
    public static readonly Guid PermitDnsUdpV4Id = Guid.Parse("{C770A680-8144-4C2F-B0C4-0191BAAE1A87}");
    public static readonly Guid PermitDnsTcpV4Id = Guid.Parse("{8E4B98F2-31D5-4A0C-9DF3-6BB4E2A7C514}");
    public static readonly Guid PermitDhcpV4Id = Guid.Parse("{6C1C3311-8EB1-462C-B0B9-BF27E4FE3973}");

    /// <summary>
    /// Guid.Parse ignores hex case, so these lower-case keys behave the same as the upper-case
    /// ones.
    /// </summary>
    public static readonly Guid BlockDnsUdpV4Id = Guid.Parse("{924c7478-4a1d-4dad-bb02-3603e66397b0}");
    public static readonly Guid BlockDnsTcpV4Id = Guid.Parse("{7DDEF6E0-50AC-484D-8B51-0E641713ECDD}");

    // Filters blocking LLMNR
    public static readonly Guid BlockLlmnrV4Id = Guid.Parse("{2ac0000d-8bd7-4e15-a87b-2ed6f87b49a6}");
}
