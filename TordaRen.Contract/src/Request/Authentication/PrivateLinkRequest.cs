namespace TordaRen.Contract.Request.Authentication;

/// <summary>
/// Представляет запрос для создания приватной ссылки аутентификации.
/// </summary>
public sealed class PrivateLinkRequest
{
    /// <summary>
    /// The constructor is private, so these two instances are the only Type values available.
    /// </summary>
    public static readonly PrivateLinkRequest Pricing = new("pricing");
    public static readonly PrivateLinkRequest TwoFactorAuthSetup = new("two_factor_auth_setup");

    public string Type { get; }

    private PrivateLinkRequest(string type)
    {
        Type = type;
    }
}
