namespace TordaRen.Contract.Request.Report;

/// <summary>
/// Представляет данные для отправки отчета о проблеме.
/// </summary>
public sealed class BugReportRequest
{
    /// <summary>
    /// Электронная почта пользователя, отправившего отчет.
    /// </summary>
    public required string Email { get; init; }

    /// <summary>
    /// Тип проблемы, выбранный пользователем.
    /// </summary>
    public required string Type { get; init; }

    /// <summary>
    /// Описание проблемы, указанное пользователем.
    /// </summary>
    public required string Message { get; init; }

    /// <summary>
    /// Сообщение об ошибке, сгенерированное при возникновении сбоя.
    /// </summary>
    public required string ErrorMessage { get; init; }

    /// <summary>
    /// Страна пользователя, выявленная по IP-адресу.
    /// </summary>
    public required string Country { get; init; }

    /// <summary>
    /// Имя текущего провайдера интернет-услуг пользователя.
    /// </summary>
    public required string InternetProvider { get; init; }

    /// <summary>
    /// Текстовый файл, содержащий лог-информацию о работе клиент-серверного приложения.
    /// </summary>
    public required AttachedTextFileInfo LogFile { get; init; }
}
