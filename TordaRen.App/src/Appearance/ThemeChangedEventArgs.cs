/*
 * Event arguments that carry the application theme just switched to.
 */
using TordaRen.Common.Enums;

namespace TordaRen.App.Appearance;

public sealed class ThemeChangedEventArgs(ApplicationTheme theme) : EventArgs
{
	public ApplicationTheme Theme { get; } = theme;
}
