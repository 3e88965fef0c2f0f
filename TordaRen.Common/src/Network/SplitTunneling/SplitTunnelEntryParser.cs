using System.Net;
using System.Net.Sockets;

namespace TordaRen.Common.Network.SplitTunneling;

/// <summary>
/// Reads one split-tunnel entry as a user types it: an IPv4 host ("1.2.3.4"), an IPv4 network in CIDR form
/// ("10.0.0.0/8") or a domain name ("example.com").
/// </summary>
public static class SplitTunnelEntryParser
{
    public static bool TryParse(string? input, out SplitTunnelParsedEntry entry)
    {
        entry = null!;
        var text = input?.Trim();
        if (string.IsNullOrEmpty(text))
            return false;

        var slash = text.IndexOf('/');
        if (slash >= 0)
        {
            if (!TryParseIPv4(text[..slash], out var network)
                || !int.TryParse(text[(slash + 1)..], out var prefixLength)
                || prefixLength is < 0 or > 32)
                return false;

            entry = new CidrEntry(text, network, prefixLength);
            return true;
        }

        if (TryParseIPv4(text, out var address))
        {
            entry = new IPv4HostEntry(text, address);
            return true;
        }

        if (IsDomainName(text))
        {
            entry = new DomainEntry(text);
            return true;
        }

        return false;
    }

    /// <summary>Only the full dotted form counts, so "10" or "1.2.3" are not read as addresses.</summary>
    private static bool TryParseIPv4(string text, out IPAddress address) =>
        IPAddress.TryParse(text, out address!)
        && address.AddressFamily == AddressFamily.InterNetwork
        && text.Count(c => c == '.') == 3;

    /// <summary>Labels of letters, digits and inner hyphens, the last not numeric; a single label is a local name.</summary>
    private static bool IsDomainName(string text)
    {
        if (text.Length > 253)
            return false;

        var labels = text.TrimEnd('.').Split('.');
        return labels.All(label => label.Length is > 0 and <= 63
                                   && label.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')
                                   && label[0] != '-' && label[^1] != '-')
            && !labels[^1].All(char.IsAsciiDigit);
    }
}
