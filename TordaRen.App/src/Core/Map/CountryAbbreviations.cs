/*
 * Lets a search filter match a country through its common abbreviations, looking up the full
 * country name in a fixed table and checking the filter against each of that country's
 * abbreviations.
 */
using TordaRen.App.Helpers;
using System.Collections.Frozen;

namespace TordaRen.App.Core.Map;

public static class CountryAbbreviations
{
    private static readonly FrozenDictionary<string, string[]> Map = new Dictionary<string, string[]>
    {
        ["United States"] = ["USA", "U.S.A."],
        ["United Kingdom"] = ["UK", "U.K."],
        ["Bosnia and Herzegovina"] = ["BiH", "B&H"],
        ["Dominican Republic"] = ["DR", "D.R."],
        ["Hong Kong"] = ["HK"],
        ["Isle of Man"] = ["IOM"],
        ["New Zealand"] = ["NZ"],
        ["Puerto Rico"] = ["PR"],
        ["United Arab Emirates"] = ["UAE", "U.A.E."],
    }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    public static bool Matches(string countryName, ReadOnlySpan<char> filter)
    {
        // A blank or empty filter never matches, nor does a country name absent from the table;
        // the name lookup ignores case.
        if (filter.IsWhiteSpace() || !Map.TryGetValue(countryName, out var abbreviations))
        {
            return false;
        }

        foreach (var abbreviation in abbreviations)
        {
            // This is a case-insensitive substring test, so the filter "u.s" on "United States"
            // finds "U.S.A.".
            if (abbreviation.AsSpan().Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
