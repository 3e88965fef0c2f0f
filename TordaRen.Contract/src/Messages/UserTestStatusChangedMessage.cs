namespace TordaRen.Contract.Messages;

/// <summary>
/// Сообщение о состоянии тестового пользователя.
/// </summary>
public sealed class UserTestStatusChangedMessage
{
    /// <summary>
    /// True marks the current account as a test account.
    /// </summary>
    public UserTestStatusChangedMessage(bool isTestUser)
    {
        IsTestUser = isTestUser;
    }

    public bool IsTestUser { get; }
}
