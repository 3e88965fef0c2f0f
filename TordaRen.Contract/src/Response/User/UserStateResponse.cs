using TordaRen.Contract.Entities.Server;
using TordaRen.Contract.Entities.User;
using System.Text.Json.Serialization;

namespace TordaRen.Contract.Response.User;

/// <summary>
/// Представляет состояние пользователя VPN-сервиса.
/// </summary>
public sealed class UserStateResponse
{
    /// <summary>
    /// Город, определенный по IP-адресу пользователя.
    /// </summary>
    public required string City { get; init; }

    /// <summary>
    /// Координаты местоположения пользователя.
    /// </summary>
    public required Coordinates Coordinates { get; init; }

    /// <summary>
    /// Страна, определенная по IP-адресу или профилю пользователя.
    /// </summary>
    public required string Country { get; init; }

    /// <summary>
    /// Есть ли в аккаунте активная подписка на сервис.
    /// </summary>
    [JsonPropertyName("has_active_subscription")]
    public required bool HasActiveSubscription { get; init; }

    /// <summary>
    /// Включена ли двухфакторная аутентификация
    /// </summary>
    [JsonPropertyName("is_2fa_enabled")]
    public required bool IsMfaEnabled { get; init; }

    /// <summary>
    /// IP-адрес клиента.
    /// </summary>
    public required string IP { get; init; }

    /// <summary>
    /// Информация о подписке пользователя.
    /// </summary>
    [JsonPropertyName("subscription_info")]
    public required SubscriptionInfo SubscriptionInfo { get; init; }

    /// <summary>
    /// Реферальная ссылка пользователя
    /// </summary>
    [JsonPropertyName("referral_link")]
    public required string ReferralLink { get; init; }

    /// <summary>
    /// Является ли пользователь тестовым аккаунтом.
    /// </summary>
    [JsonPropertyName("is_test")]
    public bool IsTestUser { get; init; }
}
