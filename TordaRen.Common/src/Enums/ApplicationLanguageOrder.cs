/*
 * Fixes the order in which languages are listed, which differs from their declaration order.
 */
namespace TordaRen.Common.Enums;

public static class ApplicationLanguageOrder
{
    private static readonly ApplicationLanguage[] Order =
    [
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
        ApplicationLanguage.Ukrainian,
    ];

    public static int IndexOf(ApplicationLanguage language)
    {
        var order = Array.IndexOf(Order, language);
        // Gives the position in the list, for sorting: English is 0 and German is 1. Members that
        // are not listed, such as None, get int.MaxValue, so they sort after all the others.
        return order >= 0 ? order : int.MaxValue;
    }
}
