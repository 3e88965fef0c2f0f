using TordaRen.Common.Enums;

namespace TordaRen.Contract.Messages;

/// <summary>
/// Сообщение о изменении текущего языка.
/// </summary>
public sealed class LanguageChangedMessage
{
    /// <summary>
    /// Immutable once built, so every subscriber sees the same language.
    /// </summary>
    public LanguageChangedMessage(ApplicationLanguage language)
    {
        Language = language;
    }

    public ApplicationLanguage Language { get; }
}
