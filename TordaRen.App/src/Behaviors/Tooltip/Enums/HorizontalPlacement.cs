/*
 * Horizontal anchor options for tooltip placement: left, centered or right.
 */
namespace TordaRen.App.Behaviors.Tooltip.Enums;

public enum HorizontalPlacement
{
    Left,
    Center,
    Right,
}
