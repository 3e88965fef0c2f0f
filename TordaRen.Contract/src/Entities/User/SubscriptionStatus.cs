/*
 * None is zero, so an unset status reads as None.
 */
namespace TordaRen.Contract.Entities.User;

public enum SubscriptionStatus
{
    None,
    Active,
    Trial,
    Cancelled,
    Expired,
}
