/*
 * Byte-backed channels with explicit values, so reordering them keeps stored numbers stable.
 */
namespace TordaRen.Contract.Entities.Update;

public enum UpdateChannel : byte
{
    Stable = 0,
    Preview = 1,
    Dev = 2,
}
