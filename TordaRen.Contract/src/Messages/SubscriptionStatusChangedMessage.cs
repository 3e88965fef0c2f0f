/*
 * Immutable message carrying a subscription snapshot: whether one exists, its status and whether
 * it renews.
 */
using TordaRen.Contract.Entities.User;

namespace TordaRen.Contract.Messages;

/// <summary>
/// Сообщение о состоянии текущей подписки.
/// </summary>
public sealed class SubscriptionStatusChangedMessage
{
    /// <summary>
    /// Arguments are taken as flag, status, recurring, so callers must pass status second.
    /// </summary>
    public SubscriptionStatusChangedMessage(bool hasSubscription, SubscriptionStatus status, bool isRecurring)
    {
        HasSubscription = hasSubscription;
        IsRecurring = isRecurring;
        Status = status;
    }

    public bool HasSubscription { get; }
    public bool IsRecurring { get; }
    public SubscriptionStatus Status { get; }
}
