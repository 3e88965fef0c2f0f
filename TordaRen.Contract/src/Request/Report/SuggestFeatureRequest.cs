namespace TordaRen.Contract.Request.Report;

/// <summary>
/// Представляет данные для отправки идеи о новой функции.
/// </summary>
public sealed class SuggestFeatureRequest
{
    /// <summary>
    /// Электронная почта пользователя, отправившего отчет.
    /// </summary>
    public required string Email { get; set; }

    /// <summary>
    /// Описание идеи, указанное пользователем.
    /// </summary>
    public required string Message { get; init; }
}
