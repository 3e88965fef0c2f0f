/*
 * Builds localization keys from a prefix and a location code, then resolves them to display text
 * through the LocalizedKey extension.
 */
using TordaRen.UI.Shared.Localization;

namespace TordaRen.App.Helpers;

/// <summary>
/// Provides localized names for VPN server locations (countries and cities).
/// </summary>
public static class LocationNames
{
    public const string CountryPrefix = "country";
    public const string CityPrefix = "city";
    
    /// <summary>
    /// Upper-cases the code so lookups ignore its case: Key("country", "de") gives "country_DE". A
    /// null code throws NullReferenceException.
    /// </summary>
    public static string Key(string prefix, string code)
    {
        return $"{prefix}_{code.ToUpperInvariant()}";
    }

    public static string LocalizedCountry(string countryCode)
    {
        string key = Key(CountryPrefix, countryCode);
        return key.LocalizedKey();
    }

    public static string LocalizedCity(string cityCode)
    {
        string key = Key(CityPrefix, cityCode);
        return key.LocalizedKey();
    }
}
