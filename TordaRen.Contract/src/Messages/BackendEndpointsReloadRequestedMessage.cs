namespace TordaRen.Contract.Messages;

/// <summary>
/// Экземпляр сообщения, запрашивающего перезагрузку бекендовых конечных точек.
/// Используйте <see cref="Instance"/> для отправки и подписки.
/// </summary>
public sealed class BackendEndpointsReloadRequestedMessage
{
    /// <summary>
    /// Единственный экземпляр сообщения.
    /// </summary>
    public static readonly BackendEndpointsReloadRequestedMessage Instance = new();

    /// <summary>
    /// Закрытый конструктор для предотвращения создания экземпляров извне.
    /// </summary>
    private BackendEndpointsReloadRequestedMessage() { }
}
