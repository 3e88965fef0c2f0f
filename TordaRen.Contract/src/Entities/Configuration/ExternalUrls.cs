/*
 * Groups seven required link strings; because they are required init properties, each must be set
 * when the object is created and cannot change afterwards.
 */
namespace TordaRen.Contract.Entities.Configuration;

public sealed class ExternalUrls
{
    public required string Pricing { get; init; }
    public required string PrivacyPolicy { get; init; }
    public required string TermsOfService { get; init; }
    public required string HelpCenter { get; init; }
    public required string ReferProgram { get; init; }
    public required string IpLocation { get; init; }
    public required string CloudflareRadar { get; init; }
}
