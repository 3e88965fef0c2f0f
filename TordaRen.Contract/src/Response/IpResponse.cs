using System.Text.Json.Serialization;

namespace TordaRen.Contract.Response;

/// <summary>
/// Представляет IP-адрес клиента.
/// </summary>
public sealed class IpResponse
{
    /// <summary>
    /// IP-адрес клиента.
    /// </summary>
    public required string IP { get; init; }
}
