/*
 * Vertical anchor options for tooltip placement: top, centered or bottom.
 */
namespace TordaRen.App.Behaviors.Tooltip.Enums;

public enum VerticalPlacement
{
    Top,
    Center,
    Bottom,
}
