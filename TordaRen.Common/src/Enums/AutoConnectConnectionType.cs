/*
 * The target chosen when connecting automatically, with fixed byte values 0 to 2.
 */
namespace TordaRen.Common.Enums;

public enum AutoConnectConnectionType : byte
{
    ToFastestServer = 0,
    ToCountry = 1,
    ToCity = 2,
}
