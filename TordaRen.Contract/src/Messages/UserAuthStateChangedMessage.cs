namespace TordaRen.Contract.Messages;

/// <summary>
/// Сообщение об изменении состояния аутентификации пользователя.
/// </summary>
public sealed class UserAuthStateChangedMessage
{
    /// <summary>
    /// IsLoggedIn is the state after the change, not before it.
    /// </summary>
    public UserAuthStateChangedMessage(bool isLoggedIn)
    {
        IsLoggedIn = isLoggedIn;
    }

    public bool IsLoggedIn { get; }
}
