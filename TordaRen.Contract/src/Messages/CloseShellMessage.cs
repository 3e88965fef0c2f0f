namespace TordaRen.Contract.Messages;

/// <summary>
/// Экземпляр сообщения, запрашивающего скрытие главного окна приложения.
/// Используйте <see cref="Instance"/> для отправки и подписки.
/// </summary>
public sealed class CloseShellMessage
{
    /// <summary>
    /// Единственный экземпляр сообщения.
    /// </summary>
    public static readonly CloseShellMessage Instance = new();

    /// <summary>
    /// Закрытый конструктор для предотвращения создания экземпляров извне.
    /// </summary>
    private CloseShellMessage() { }
}
