namespace TordaRen.Contract.Messages;

/// <summary>
/// Экземпляр сообщения, запрашивающего отображение главного окна приложения.
/// Используйте <see cref="Instance"/> для отправки и подписки.
/// </summary>
public sealed class ShowShellMessage
{
    /// <summary>
    /// Единственный экземпляр сообщения.
    /// </summary>
    public static readonly ShowShellMessage Instance = new();

    /// <summary>
    /// Закрытый конструктор для предотвращения создания экземпляров извне.
    /// </summary>
    private ShowShellMessage() { }
}
