/*
 * Named links that can be opened: fixed properties for known pages, plus Url(string), which wraps
 * any given address into an INavigatableUrl.
 */
namespace TordaRen.Core.Interfaces.Configuration;

public interface INavigableUrls
{
    public INavigatableUrl Url(string url);
    INavigatableUrl Pricing { get; }
    INavigatableUrl PrivacyPolicy { get; }
    INavigatableUrl TermsOfService { get; }
    INavigatableUrl HelpCenter { get; }
    INavigatableUrl ReferProgram { get; }
    INavigatableUrl CloudflareRadar { get; }
    INavigatableUrl IpLocation { get; }
}
