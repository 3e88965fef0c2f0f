namespace TordaRen.Contract.Messages;

/// <summary>
/// Сообщение об обновлении заданной настройки.
/// </summary>
public sealed class SettingChangedMessage
{
    /// <summary>
    /// Carries only the setting's name, not its new value.
    /// </summary>
    public SettingChangedMessage(string settingName)
    {
        SettingName = settingName;
    }

    public string SettingName { get; }
}
