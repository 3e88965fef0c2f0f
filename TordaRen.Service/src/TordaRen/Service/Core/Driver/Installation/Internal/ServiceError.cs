/*
 * Error-control values; NoChange keeps the current setting when passed to ChangeServiceConfig.
 */
namespace TordaRen.Service.Core.Driver.Installation.Internal;

public enum ServiceError : uint
{
        Normal = 0x00000001,
        NoChange = 0xFFFF_FFFF
}
