using System.Text.Json.Serialization;

namespace TordaRen.Contract.Request;

/// <summary>
/// Представляет запрос на переключение VPN-сервера по кодам города и страны назначения.
/// </summary>
public sealed class SwitchInfoRequest
{
    /// <summary>
    /// Код города назначения.
    /// </summary>
    [JsonPropertyName("city_code")]
    public string? CityCode { get; }

    /// <summary>
    /// Код страны сервера назначения.
    /// </summary>
    [JsonPropertyName("country_code")]
    public string? CountryCode { get; }

    /// <summary>
    /// Код города исходного сервера.
    /// </summary>
    [JsonPropertyName("from_city_code")]
    public string? FromCityCode { get; }

    /// <summary>
    /// Код страны исходного сервера.
    /// </summary>
    [JsonPropertyName("from_country_code")]
    public string? FromCountryCode { get; }

    /// <summary>
    /// Target codes go to city_code and country_code, source codes to from_city_code and
    /// from_country_code. All four are optional strings, so swapped arguments compile silently;
    /// pass them by name.
    /// </summary>
    public SwitchInfoRequest(
        string? cityCode = null,
        string? countryCode = null,
        string? fromCityCode = null,
        string? fromCountryCode = null)
    {
        CityCode = cityCode;
        CountryCode = countryCode;
        FromCityCode = fromCityCode;
        FromCountryCode = fromCountryCode;
    }
}
