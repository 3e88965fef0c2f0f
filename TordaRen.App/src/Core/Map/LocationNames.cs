using TordaRen.UI.Shared.Localization;

namespace TordaRen.App.Core.Map;

/// <summary>
///     Builds localization keys for country and city codes and resolves their localized names.
/// </summary>
public static class LocationNames
{
    public const string CountryPrefix = "country";
    public const string CityPrefix = "city";

    /// <summary>
    /// For example, Key(CountryPrefix, "de") yields "country_DE", so the code's case does not
    /// affect the lookup.
    /// </summary>
    public static string Key(string prefix, string code) => $"{prefix}_{code.ToUpperInvariant()}";

    public static string LocalizedCountry(string countryCode) => Key(CountryPrefix, countryCode).LocalizedKey();

    public static string LocalizedCity(string cityCode) => Key(CityPrefix, cityCode).LocalizedKey();
}
