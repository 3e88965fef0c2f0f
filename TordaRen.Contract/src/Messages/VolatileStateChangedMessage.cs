namespace TordaRen.Contract.Messages;

/// <summary>
/// Сообщение об изменении временного состояния.
/// </summary>
public sealed class VolatileStateChangedMessage
{
    /// <summary>
    /// Names the changed state property; the new value is not carried.
    /// </summary>
    public VolatileStateChangedMessage(string propertyName)
    {
        StatePropertyName = propertyName;
    }

    public string StatePropertyName { get; }
}
