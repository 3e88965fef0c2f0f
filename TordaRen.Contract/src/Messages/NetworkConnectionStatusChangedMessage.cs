namespace TordaRen.Contract.Messages;

/// <summary>
/// Сообщение об изменении статуса подключения к интернету.
/// </summary>
public sealed class NetworkConnectionStatusChangedMessage
{
    /// <summary>
    /// False means internet access was lost; true means it is available.
    /// </summary>
    public NetworkConnectionStatusChangedMessage(bool hasInternetAccess)
    {
        HasInternetAccess = hasInternetAccess;
    }

    public bool HasInternetAccess { get; }
}
