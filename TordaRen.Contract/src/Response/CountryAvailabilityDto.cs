using System.Text.Json.Serialization;

namespace TordaRen.Contract.Response;

/// <summary>
/// Представляет доступность страны для входа и регистрации.
/// </summary>
public sealed class CountryAvailabilityDto
{
    /// <summary>
    /// Полное имя страны.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Двухбуквенный код страны.
    /// </summary>
    [JsonPropertyName("alpha2")]
    public string? Country { get; init; }

    /// <summary>
    /// Трёхбуквенный код страны.
    /// </summary>
    [JsonPropertyName("alpha3")]
    public required string CountryCode { get; init; }

    /// <summary>
    /// Доступен ли вход для страны.
    /// </summary>
    [JsonPropertyName("is_available_login")]
    public bool CanLogin { get; init; }

    /// <summary>
    /// Доступна ли регистрация для страны.
    /// </summary>
    [JsonPropertyName("is_available_registration")]
    public required bool CanRegistration { get; init; }
}
