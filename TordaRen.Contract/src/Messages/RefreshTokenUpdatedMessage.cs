namespace TordaRen.Contract.Messages;

/// <summary>
/// Экземпляр сообщения, требующего обновления связанных данных.
/// Используйте <see cref="Instance"/> для отправки и подписки.
/// </summary>
public sealed class RefreshTokenUpdatedMessage
{
    /// <summary>
    /// Единственный экземпляр сообщения.
    /// </summary>
    public static readonly RefreshTokenUpdatedMessage Instance = new();

    /// <summary>
    /// Закрытый конструктор для предотвращения создания экземпляров извне.
    /// </summary>
    private RefreshTokenUpdatedMessage() { }
}
