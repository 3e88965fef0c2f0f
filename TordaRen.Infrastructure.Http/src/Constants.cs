namespace TordaRen.Infrastructure.Http;

internal static class Constants
{
    /// <summary>
    /// A gateway is an authority ("host[:port]") from the API gateway list.
    /// </summary>
    public const string GatewayPlaceholder = "{gateway}";
    public const string BaseUrlFormat = "https://" + GatewayPlaceholder;
}
