/*
 * Culture-invariant substring test that ignores case and non-spacing marks, so "cafe" finds
 * "Café"; an empty filter matches any source.
 */
using System.Globalization;

namespace TordaRen.App.Helpers;

public static class SearchText
{
    private const CompareOptions Options = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

    private static readonly CompareInfo Comparer = CultureInfo.InvariantCulture.CompareInfo;

    public static bool ContainsNormalized(ReadOnlySpan<char> source, ReadOnlySpan<char> filter)
        => Comparer.IndexOf(source, filter, Options) >= 0;
}
