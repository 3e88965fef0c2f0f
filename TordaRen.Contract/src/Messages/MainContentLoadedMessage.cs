namespace TordaRen.Contract.Messages;

/// <summary>
/// Сообщение, что контент главного окна приложения загружен.
/// </summary>
public sealed class MainContentLoadedMessage
{
    /// <summary>
    /// Carries no data, and the public constructor allows a new instance per send.
    /// </summary>
    public MainContentLoadedMessage() { }
}
