namespace TordaRen.Contract.Messages;

/// <summary>
/// Сообщение о состоянии двухфакторной аутентификации.
/// </summary>
public sealed class MfaStatusChangedMessage
{
    /// <summary>
    /// True when two-factor authentication is now enabled, false when disabled.
    /// </summary>
    public MfaStatusChangedMessage(bool isEnabled)
    {
        IsEnabled = isEnabled;
    }

    public bool IsEnabled { get; }
}
