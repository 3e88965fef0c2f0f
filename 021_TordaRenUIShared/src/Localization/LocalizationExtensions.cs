using WPFLocalizeExtension.Engine;

namespace TordaRen.UI.Shared.Localization;

public static class LocalizationExtensions
{
    /// <summary>
    /// The text of a key in the program's "Resources" dictionary, in the culture the UI shows; the key
    /// itself when there is no such entry.
    /// </summary>
    public static string LocalizedKey(this string key)
        => LocalizeDictionary.Instance.GetLocalizedObject(key, null, LocalizeDictionary.Instance.Culture) as string ?? key;
}
