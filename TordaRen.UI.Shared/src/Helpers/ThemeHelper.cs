using System.Windows;
using Microsoft.Win32;

namespace TordaRen.UI.Shared.Helpers;

/// <summary>
/// Light or dark: the application's theme dictionary (<c>Themes/Light.xaml</c> or <c>Themes/Dark.xaml</c>
/// among its merged resources) is swapped for the other.
/// </summary>
public static class ThemeHelper
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>
    /// Whether Windows asks apps for a light theme; light when the setting can't be read.
    /// </summary>
    public static bool AppsPreferLightTheme()
    {
        using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
        return key?.GetValue("AppsUseLightTheme") is not int value || value != 0;
    }

    /// <summary>
    /// Applies the theme Windows asks for and says whether it is light.
    /// </summary>
    public static bool ApplyThemeLightness()
    {
        var isLight = AppsPreferLightTheme();
        ApplyThemeLightness(isLight);
        return isLight;
    }

    public static void ApplyThemeLightness(bool isLight)
    {
        var dictionaries = Application.Current?.Resources.MergedDictionaries;
        if (dictionaries is null)
        {
            return;
        }

        var wanted = isLight ? "Themes/Light.xaml" : "Themes/Dark.xaml";
        var current = dictionaries.FirstOrDefault(d => d.Source?.OriginalString.Contains("Themes/Light.xaml") == true
            || d.Source?.OriginalString.Contains("Themes/Dark.xaml") == true);
        if (current?.Source.OriginalString.Contains(wanted) == true)
        {
            return;
        }

        var source = current is null
            ? new Uri(wanted, UriKind.Relative)
            : new Uri(current.Source.OriginalString.Replace(isLight ? "Themes/Dark.xaml" : "Themes/Light.xaml", wanted), UriKind.RelativeOrAbsolute);
        var index = current is null ? dictionaries.Count : dictionaries.IndexOf(current);
        if (current is not null)
        {
            dictionaries.Remove(current);
        }

        dictionaries.Insert(index, new ResourceDictionary { Source = source });
    }
}
