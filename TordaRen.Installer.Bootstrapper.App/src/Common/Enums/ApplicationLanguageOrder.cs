using System;

namespace TordaRen.Common.Enums;

/// <summary>
/// Preferred order of the application languages.
/// </summary>
public static class ApplicationLanguageOrder
{
    /// <summary>
    /// Languages in order of preference.
    /// </summary>
    private static readonly ApplicationLanguage[] Order =
    {
        ApplicationLanguage.English,
        ApplicationLanguage.German,
        ApplicationLanguage.French,
        ApplicationLanguage.Spanish,
        ApplicationLanguage.Italian,
        ApplicationLanguage.Dutch,
        ApplicationLanguage.Swedish,
        ApplicationLanguage.Danish,
        ApplicationLanguage.Norwegian,
        ApplicationLanguage.Finnish,
        ApplicationLanguage.Polish,
        ApplicationLanguage.Portuguese,
        ApplicationLanguage.Czech,
        ApplicationLanguage.Romanian,
        ApplicationLanguage.Hungarian,
        ApplicationLanguage.Greek,
        ApplicationLanguage.Turkish,
        ApplicationLanguage.Ukrainian
    };

    /// <summary>
    /// Gets the position of a language in the preferred order, or <see cref="int.MaxValue"/> if it is not listed.
    /// </summary>
    /// <param name="language">The language.</param>
    public static int IndexOf(ApplicationLanguage language)
    {
        // Array.IndexOf returns -1 when the language is absent from Order.
        var index = Array.IndexOf(Order, language);
        if (index >= 0)
        {
            return index;
        }

        // Unlisted languages sort after every listed one, so sorting by this index puts them last
        // instead of first.
        return int.MaxValue;
    }
}
