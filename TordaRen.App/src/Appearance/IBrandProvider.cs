/*
 * Interfaces for setting the application language and the preferred theme; ThemeManager reads a
 * null theme as "follow Windows".
 */
using TordaRen.Common.Enums;

namespace TordaRen.App.Appearance;

public interface ILanguageManager
{
    void SetLanguage(ApplicationLanguage applicationLanguage);
}

public interface IThemeManager
{
    void SetPreferredTheme(ApplicationTheme? preferredTheme);
}
