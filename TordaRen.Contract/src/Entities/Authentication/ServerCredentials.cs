/*
 * Holds server login details and their server list, deserialized from JSON.
 */
using System.Text.Json.Serialization;
using TordaRen.Rpc.Contract.Entities.Connection;

namespace TordaRen.Contract.Entities.Authentication;

public sealed class ServerCredentials
{
    public required string City { get; init; }
    [JsonPropertyName("city_code")]
    public required string CityCode { get; init; }
    public required string Password { get; init; }
    public required string UserName { get; init; }
    /// <summary>
    /// Servers is not required, so it stays null when the JSON omits it.
    /// </summary>
    [JsonPropertyName("servers")]
    public AsaInfo[] Servers { get; init; }
}
