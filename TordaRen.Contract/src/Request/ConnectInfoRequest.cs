using System.Text.Json.Serialization;

namespace TordaRen.Contract.Request;

/// <summary>
/// Представляет запрос на подключение к VPN-серверу по кодам города и страны.
/// </summary>
public sealed class ConnectInfoRequest
{
    /// <summary>
    /// Код города сервера.
    /// </summary>
    [JsonPropertyName("city_code")]
    public string? CityCode { get; }

    /// <summary>
    /// Код страны сервера
    /// </summary>
    [JsonPropertyName("country_code")]
    public string? CountryCode { get; }

    /// <summary>
    /// Both codes may be null. They serialize as city_code and country_code, and nulls are written
    /// unless the serializer options skip them.
    /// </summary>
    public ConnectInfoRequest(string? cityCode = null, string? countryCode = null)
    {
        CityCode = cityCode;
        CountryCode = countryCode;
    }
}
