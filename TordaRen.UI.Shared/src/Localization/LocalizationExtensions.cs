using System.Runtime.CompilerServices;
using WPFLocalizeExtension.Engine;

namespace TordaRen.UI.Shared.Localization;

public static class LocalizationExtensions
{
    /// <summary>
    /// The text of a key in the program's "Resources" dictionary, in the culture the UI shows; the key
    /// itself when there is no such entry.
    /// </summary>
    public static string LocalizedKey(this string key)
        => Lookup(key) ?? key;

    /// <summary>
    /// A typed resource (<c>Resources.some_key.Localized()</c>) in the culture the UI shows: the key is the
    /// last part of the expression; the value given is kept when the key has no entry.
    /// </summary>
    public static string Localized(this string value, [CallerArgumentExpression(nameof(value))] string expression = "")
        => Lookup(KeyOf(expression)) ?? value;

    /// <summary>
    /// A count with its noun: the key's "_one" form for 1 and "_other" form otherwise (the key itself when
    /// there are no forms), formatted with the count.
    /// </summary>
    public static string LocalizedPlural(this string value, object count, [CallerArgumentExpression(nameof(value))] string expression = "")
    {
        var key = KeyOf(expression);
        var form = Lookup(key + (Equals(count, 1) ? "_one" : "_other")) ?? Lookup(key) ?? value;
        return string.Format(LocalizeDictionary.Instance.Culture, form, count);
    }

    private static string KeyOf(string expression) => expression[(expression.LastIndexOf('.') + 1)..];

    private static string? Lookup(string key)
        => LocalizeDictionary.Instance.GetLocalizedObject(key, null, LocalizeDictionary.Instance.Culture) as string;
}
