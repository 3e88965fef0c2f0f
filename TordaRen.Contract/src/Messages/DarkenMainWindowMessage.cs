namespace TordaRen.Contract.Messages;

/// <summary>
/// Сообщение о необходимости затемнить главное окно приложения.
/// </summary>
public sealed class DarkenMainWindowMessage
{
    /// <summary>
    /// The flag reaches subscribers unchanged; true requests darkening.
    /// </summary>
    public DarkenMainWindowMessage(bool isDarken)
    {
        IsDarken = isDarken;
    }

    public bool IsDarken { get; }
}
