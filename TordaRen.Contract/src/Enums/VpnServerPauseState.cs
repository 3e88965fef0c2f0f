/*
 * None is zero, so an unset pause state reads as None.
 */
namespace TordaRen.Contract.Enums;

public enum VpnServerPauseState
{
    None,
    Self,
    Global,
}
