/*
 * Holds the access and refresh token pair, read from JSON under camelCase property names.
 */
using System.Text.Json.Serialization;

namespace TordaRen.Contract.Entities.Authentication;

public class AuthInfo
{
    [JsonPropertyName("accessToken")]
    public string AccessToken { get; set; }

    [JsonPropertyName("refreshToken")]
    public string RefreshToken { get; set; }
}
