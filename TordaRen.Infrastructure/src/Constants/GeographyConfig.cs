/*
 * Maps three-letter country codes to integer weights, ignoring case: USA, GBR, CAN and CHE get 1
 * to 4, the listed EU members get 5, and any other code gets 100.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;

namespace TordaRen.Infrastructure.Constants;

public static class GeographyConfig
{
  private static FrozenDictionary<string, int> CreateCountryWeights()
  {
    var countries = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
      ["USA"] = 1,
      ["GBR"] = 2,
      ["CAN"] = 3,
      ["CHE"] = 4,
    };

    string[] euCountries =
    [
      "AUT", "BEL", "BGR", "HRV", "CYP", "CZE", "DNK", "EST", "FIN", "FRA",
      "DEU", "GRC", "HUN", "IRL", "ITA", "LVA", "LTU", "LUX", "MLT", "NLD",
      "POL", "PRT", "ROU", "SVK", "SVN", "ESP", "SWE",
    ];

    foreach (var country in euCountries)
    {
      // TryAdd keeps an existing entry, so a code already in the map would keep its lower weight.
      // None of the EU codes repeat one, so each of them gets 5.
      countries.TryAdd(country, 5);
    }

    return countries.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
  }

  public static int GetWeight(string countryCode)
  {
    // For example, "deu" returns 5 because lookups ignore case, and "JPN" returns 100.
    return CountryWeights.GetValueOrDefault(countryCode, 100);
  }

  private static readonly FrozenDictionary<string, int> CountryWeights = CreateCountryWeights();
}
