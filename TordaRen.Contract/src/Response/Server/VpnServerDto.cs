using TordaRen.Contract.Entities.Server;
using System.Text.Json.Serialization;

namespace TordaRen.Contract.Response.Server;

/// <summary>
/// Представляет VPN-сервер в виде DTO-модели.
/// </summary>
public sealed class VpnServerDto
{
    /// <summary>
    /// Название страны, где расположен сервер.
    /// </summary>
    public required string Country { get; init; }

    /// <summary>
    /// Код страны.
    /// </summary>
    [JsonPropertyName("country_code")]
    public required string CountryCode { get; init; }

    /// <summary>
    /// Название города, где расположен сервер.
    /// </summary>
    public required string City { get; init; }

    /// <summary>
    /// Код города.
    /// </summary>
    [JsonPropertyName("code")]
    public required string CityCode { get; init; }

    /// <summary>
    /// Координаты (широта и долгота) местоположения сервера.
    /// </summary>
    public required Coordinates Coordinates { get; init; }

    /// <summary>
    /// Флаг, указывающий, является ли сервер приватным.
    /// </summary>
    [JsonPropertyName("private")]
    public bool IsPrivate { get; init; }

    /// <summary>
    /// Адреса API-гейтвеев для сервера.
    /// </summary>
    [JsonPropertyName("api_gateways")]
    public string[]? ApiGateways { get; init; }
}
