/*
 * The two interface themes, stored as a byte: Light is 0 and Dark is 1.
 */
namespace TordaRen.Common.Enums;

public enum ApplicationTheme : byte
{
    Light,
    Dark,
}
