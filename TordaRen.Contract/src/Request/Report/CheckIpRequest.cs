using System.Text.Json.Serialization;

namespace TordaRen.Contract.Request.Report;

/// <summary>
/// Представляет запрос на проверку IP-адреса клиента.
/// </summary>
public sealed class CheckIpRequest
{
    /// <summary>
    /// Текущий VPN-шлюз.
    /// </summary>
    [JsonPropertyName("current_gateway")]
    public required string CurrentGateway { get; init; }

    /// <summary>
    /// Проверяемый IP-адрес клиента.
    /// </summary>
    [JsonPropertyName("current_ip")]
    public required string CurrentIp { get; init; }
}
