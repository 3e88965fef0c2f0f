/*
 * Start types for a service entry; the callout driver uses Demand, and NoChange leaves the stored
 * start type untouched on reconfiguration.
 */
namespace TordaRen.Service.Core.Driver.Installation.Internal;

public enum ServiceStartType : uint
{
        Boot = 0x00000000,
        System = 0x00000001,
        Auto = 0x00000002,
        Demand = 0x00000003,
        Disable = 0x00000004,
        NoChange = 0xFFFFFFFF
    }
