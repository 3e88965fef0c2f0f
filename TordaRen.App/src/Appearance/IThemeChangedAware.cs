/*
 * Contract for objects that react when the application theme changes.
 */
using TordaRen.Common.Enums;

namespace TordaRen.App.Appearance;

public interface IThemeChangedAware
{
	void OnThemeChanged(ApplicationTheme theme);
}
