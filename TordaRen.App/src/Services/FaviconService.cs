using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net;
using System.Windows.Media.Imaging;

namespace TordaRen.App.Services;

/// <summary>
/// Caches one icon task per IP address or domain, compared case-insensitively, so concurrent
/// callers for the same key share a single fetch.
/// </summary>
public class FaviconService : IFaviconService
{
    /// <summary>
    /// Values are tasks rather than bitmaps so a lookup already in flight is reused instead of
    /// started again.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<BitmapImage?>> _iconCache = new(StringComparer.OrdinalIgnoreCase);

    private readonly HttpClient _httpClient;

    public FaviconService(IHttpClientFactory httpClientFactory)
    {
        _httpClient = httpClientFactory.CreateClient();
    }

    /// <inheritdoc cref="IFaviconService.GetIcon" />
    public Task<BitmapImage?> GetIcon(string ipOrDomain) =>
        _iconCache.GetOrAdd(ipOrDomain, FetchIconInternal);

    // A failed lookup or an empty icon removes the cache entry so the next call retries.
    private async Task<BitmapImage?> FetchIconInternal(string input)
    {
        try
        {
            // An IP address is first turned into a host name by reverse DNS; any other input is
            // used as the domain as is.
            string? domain = IPAddress.TryParse(input, out var ip)
                ? await ResolveIpToDomain(ip)
                : input;

            // A reverse lookup that fails or yields no name drops the entry, so the next call
            // retries.
            if (string.IsNullOrEmpty(domain))
                return RemoveFromCacheAndReturnNull(input);

            using var ms = await GetImageMemoryStreamOrNull(domain);
            return ms is null ? RemoveFromCacheAndReturnNull(input) : CreateFrozenBitmap(ms);
        }
        catch
        {
            return RemoveFromCacheAndReturnNull(input);
        }
    }

    private async Task<MemoryStream?> GetImageMemoryStreamOrNull(string domain)
    {
        try
        {
            var privateDomainIconUrl = $"https://icons.duckduckgo.com/ip3/{domain}.ico";
            var networkStream = await _httpClient.GetStreamAsync(privateDomainIconUrl);
            await using (networkStream)
            {
                var ms = new MemoryStream();
                await networkStream.CopyToAsync(ms);
                
                // An empty body counts as no icon, so a blank bitmap is never cached.
                if (ms.Length == 0)
                {
                    ms.Dispose();
                    return null;
                }

                // The copy leaves the position at the end; without this reset the bitmap would
                // read nothing.
                ms.Position = 0; // Reset so WPF can read from the start
                return ms;
            }
        }
        catch
        {
            return null;
        }
    }

    // OnLoad reads the whole image during EndInit, so the stream can be disposed afterwards
    // and the frozen bitmap can be shared across threads.
    private static BitmapImage CreateFrozenBitmap(MemoryStream stream)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = stream;
        bmp.EndInit();

        // Freezing lets the shared cached bitmap be used from threads other than the one that
        // created it.
        if (bmp.CanFreeze)
            bmp.Freeze();

        return bmp;
    }

    private static async Task<string?> ResolveIpToDomain(IPAddress ip)
    {
        try
        {
            var host = await Dns.GetHostEntryAsync(ip);
            return host.HostName;
        }
        catch (System.Net.Sockets.SocketException)
        {
            return null;
        }
    }

    // Removes the cached task for a key and returns null, so a later call fetches again.
    private BitmapImage? RemoveFromCacheAndReturnNull(string key)
    {
        _iconCache.TryRemove(key, out _);
        return null;
    }
}
