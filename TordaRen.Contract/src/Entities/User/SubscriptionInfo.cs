/*
 * Holds subscription details bound to snake_case JSON names, with a nullable trial end.
 */
using System.Text.Json.Serialization;

namespace TordaRen.Contract.Entities.User;

public sealed class SubscriptionInfo
{
    [JsonPropertyName("max_connection")]
    public int MaxConnection { get; init; }

    [JsonPropertyName("subscription_exp_date")]
    public DateTime SubscriptionExpiredTime { get; init; }

    [JsonPropertyName("is_recurring")]
    public bool IsRecurring { get; init; }

    /// <summary>
    /// Unlike the other properties, this one binds under its own property name.
    /// </summary>
    public SubscriptionStatus Status { get; init; }

    [JsonPropertyName("purchase_channel")]
    public PurchaseChannel PurchaseChannel { get; init; }

    /// <summary>
    /// This is null when no trial date is present.
    /// </summary>
    [JsonPropertyName("trial_period_until")]
    public DateTime? TrialPeriodUntil { get; init; }
}
