namespace TordaRen.Contract.Response.Auth;

/// <summary>
/// Представляет ответ с приватной ссылкой аутентификации.
/// </summary>
public sealed class PrivateLinkResponse
{
    /// <summary>
    /// Приватная ссылка.
    /// </summary>
    public required string Link { get; init; }
}
