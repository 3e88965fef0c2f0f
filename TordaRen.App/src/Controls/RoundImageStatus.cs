/*
 * Three display states for a round image control: disabled, in progress, active.
 */
namespace TordaRen.App.Controls;

public enum RoundImageStatus
{
    Disabled,
    InProgress,
    Active,
}
