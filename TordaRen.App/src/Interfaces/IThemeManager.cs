/*
 * Contract for setting the preferred theme; the parameter is nullable, so null is accepted.
 */
using TordaRen.Common.Enums;

namespace TordaRen.App.Interfaces;

public interface IThemeManager
{
    void SetPreferredTheme(ApplicationTheme? preferredTheme);
}
