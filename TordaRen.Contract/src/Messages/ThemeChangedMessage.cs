using TordaRen.Common.Enums;

namespace TordaRen.Contract.Messages;

/// <summary>
/// Сообщение о изменении текущей темы оформления.
/// </summary>
public sealed class ThemeChangedMessage
{
    /// <summary>
    /// Carries only the new theme, not the previous one.
    /// </summary>
    public ThemeChangedMessage(ApplicationTheme theme)
    {
        Theme = theme;
    }

    public ApplicationTheme Theme { get; }
}
