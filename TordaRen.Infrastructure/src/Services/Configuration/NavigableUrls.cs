/*
 * Builds openable URLs. Site pages go under the vendor site with the app language segment, while
 * the radar and IP location URLs and any string passed to Url are used as given.
 * NavigatableUrl.Open hands the URL to the shell, which opens it with its default handler, such as
 * the browser.
 */
using System.Diagnostics;
using TordaRen.Core.Interfaces;
using TordaRen.Core.Interfaces.Configuration;
using TordaRen.Core.Interfaces.Settings;
using TordaRen.Common.Enums;

namespace TordaRen.Infrastructure.Services.Configuration;

public class NavigableUrls : INavigableUrls
{
    private readonly IAppSettings _appSettings;
    private const string SiteBaseUrl = "https://www.vpnvendor.example";
    private readonly Contract.Entities.Configuration.ExternalUrls _urls;

    public NavigableUrls(IAppConfiguration config, IAppSettings appSettings)
    {
        _appSettings = appSettings;
        _urls = config.ExternalUrls;
    }

    public INavigatableUrl Url(string url)
    {
        return new NavigatableUrl(url);
    }

    public INavigatableUrl Pricing => SiteUrl(_urls.Pricing);
    public INavigatableUrl PrivacyPolicy => SiteUrl(_urls.PrivacyPolicy);
    public INavigatableUrl TermsOfService => SiteUrl(_urls.TermsOfService);
    public INavigatableUrl HelpCenter => SiteUrl(_urls.HelpCenter);
    public INavigatableUrl ReferProgram => SiteUrl(_urls.ReferProgram);

    public INavigatableUrl CloudflareRadar => Url(_urls.CloudflareRadar);
    public INavigatableUrl IpLocation => Url(_urls.IpLocation);

    private NavigatableUrl SiteUrl(string path)
    {
        return new NavigatableUrl($"{SiteBaseUrl}/{_appSettings.ApplicationLanguage.UrlSegment()}/{path}");
    }
}

public sealed class NavigatableUrl(string url) : INavigatableUrl
{
    public void Open()
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    public override string ToString()
    {
        return url;
    }
}
