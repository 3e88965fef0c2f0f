/*
 * Opens the vendor's web portal in the browser for login, registration, two-factor setup and
 * pricing. Login and register URLs come from format strings in the app configuration, filled with
 * the current gateway as Base64 of its https URL. Two-factor and pricing links are fetched from
 * the web API. Every URL then passes through PortalUrl, which inserts the application language
 * segment after the portal base.
 */
using System;
using System.Buffers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TordaRen.Common.Enums;
using TordaRen.Contract.Request.Authentication;
using TordaRen.Core.Interfaces;
using TordaRen.Core.Interfaces.Configuration;
using TordaRen.Core.Interfaces.Http;
using TordaRen.Core.Interfaces.Settings;
using TordaRen.Infrastructure.Constants;
using TordaRen.Infrastructure.Http.DataCenter;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Services.Authentication
{
    public class IdentityUrlResolver : IIdentityUrlResolver
    {
        private readonly IAppConfiguration _appConfig;
        private readonly IAppSettings _appSettings;
        private readonly IDataCenterService _dataCenterService;
        private readonly IWebApiService _webApiService;
        private readonly INavigableUrls _browser;
        private readonly ILogger<IdentityUrlResolver> _logger;
        private const string PortalBaseUrl = "https://my.vpnvendor.example";

        public IdentityUrlResolver(
            IAppConfiguration appConfig,
            IAppSettings appSettings,
            IDataCenterService dataCenterService,
            IWebApiService webApiService,
            INavigableUrls browser,
            ILogger<IdentityUrlResolver> logger)
        {
            _appConfig = appConfig;
            _appSettings = appSettings;
            _dataCenterService = dataCenterService;
            _webApiService = webApiService;
            _browser = browser;
            _logger = logger;
        }

        public void ResolveLogin()
        {
            // The encoded gateway fills the format's placeholder, and PortalUrl accepts either a
            // path or a full portal link.
            var url = string.Format(_appConfig.HttpOptions.LoginUrlFormat, GetEncodedCurrentGateway());

            _logger.LogInformation("Opening browser with login URL...");
            _browser.Url(PortalUrl(url)).Open();
        }

        public void ResolveRegister()
        {
            var url = string.Format(_appConfig.HttpOptions.RegisterUrlFormat, GetEncodedCurrentGateway());

            _logger.LogInformation("Opening browser with register URL...");
            _browser.Url(PortalUrl(url)).Open();
        }

        public async Task ResolveTwoFactorAuthentication(CancellationToken cancellationToken = default)
        {
            // The browser opens only after the private link request has completed.
            var response = await _webApiService.GetPrivateLink(PrivateLinkRequest.TwoFactorAuthSetup, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("Opening browser with two-factor authentication URL...");
            _browser.Url(PortalUrl(response.Link)).Open();
        }

        public async Task ResolvePricing(CancellationToken cancellationToken = default)
        {
            var response = await _webApiService.GetPrivateLink(PrivateLinkRequest.Pricing, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("Opening browser with pricing URL...");
            _browser.Url(PortalUrl(response.Link)).Open();
        }

        private string PortalUrl(string pathOrLink)
        {
            var path = pathOrLink.StartsWith(PortalBaseUrl, StringComparison.Ordinal)
                ? pathOrLink[PortalBaseUrl.Length..]
                : pathOrLink;

            var language = _appSettings.ApplicationLanguage.UrlSegment();
            return $"{PortalBaseUrl}/{language}{path}";
        }

        private string GetEncodedCurrentGateway()
        {
            var url = $"https://{_dataCenterService.CurrentGateway}";
            var encoding = Encoding.UTF8;

            // GetMaxByteCount is an upper bound, so the buffer always fits. Up to 512 bytes it
            // lives on the stack and larger ones on the heap, and only the written bytes are
            // Base64-encoded. Example: a 10-character ASCII gateway gives an 18-character URL, a
            // 57-byte maximum, 18 bytes written and 24 Base64 characters.
            var max = encoding.GetMaxByteCount(url.Length);

            Span<byte> buffer = max <= 512
                ? stackalloc byte[max]
                : new byte[max];

            var written = encoding.GetBytes(url.AsSpan(), buffer);

            return Convert.ToBase64String(buffer[..written]);
        }
    }
}
