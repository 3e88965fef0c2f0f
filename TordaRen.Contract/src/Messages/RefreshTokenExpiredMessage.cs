namespace TordaRen.Contract.Messages;

/// <summary>
/// Экземпляр сообщения, запрашивающего обновление токенов.
/// Используйте <see cref="Instance"/> для отправки и подписки.
/// </summary>
public sealed class RefreshTokenExpiredMessage
{
    /// <summary>
    /// Единственный экземпляр сообщения.
    /// </summary>
    public static readonly RefreshTokenExpiredMessage Instance = new();

    /// <summary>
    /// Закрытый конструктор для предотвращения создания экземпляров извне.
    /// </summary>
    private RefreshTokenExpiredMessage() { }
}
