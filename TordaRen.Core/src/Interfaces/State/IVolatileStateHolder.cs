/*
 * Holds mutable subscription and account fields: an active flag, expiry time, purchase channel,
 * email and recurrence.
 */
using TordaRen.Contract.Entities.User;

namespace TordaRen.Core.Interfaces.State;

public interface IVolatileStateHolder
{
    bool HasActiveSubscription { get; set; }
    DateTime SubscriptionExpiredTime { get; set; }
    PurchaseChannel PurchaseChannel { get; set; }
    string Email { get; set; }
    bool IsRecurring { get; set; }
}
