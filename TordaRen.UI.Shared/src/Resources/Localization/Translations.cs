using System.Resources;
using WPFLocalizeExtension.Engine;

namespace TordaRen.UI.Shared.Resources.Localization;

/// <summary>
/// The shared texts of Translations.resx, in the culture the UI shows.
/// </summary>
public static class Translations
{
    private static readonly ResourceManager Manager = new("TordaRen.UI.Shared.Resources.Localization.Translations", typeof(Translations).Assembly);

    public static string ContactUsPageTitle => Get(nameof(ContactUsPageTitle));

    public static string ContactUsCreateMessagePageTitle => Get(nameof(ContactUsCreateMessagePageTitle));

    public static string ContactUsDeletingAccountPageTitle => Get(nameof(ContactUsDeletingAccountPageTitle));

    public static string ContactUsThanks => Get(nameof(ContactUsThanks));

    private static string Get(string key) => Manager.GetString(key, LocalizeDictionary.Instance.Culture) ?? key;
}
