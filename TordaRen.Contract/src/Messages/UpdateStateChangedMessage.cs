using TordaRen.Contract.Entities.Update;

namespace TordaRen.Contract.Messages;

/// <summary>
/// Сообщение об обновлении состояния в процессе проверки актуальности текущей версии клиент-серверного приложения.
/// </summary>
public sealed class UpdateStateChangedMessage
{
    /// <summary>
    /// Version and changelog are nullable, so subscribers must check them. IsUpdateRequired is
    /// passed separately and is not derived from Status.
    /// </summary>
    public UpdateStateChangedMessage(UpdateStatus status, Version? updateVersion, bool isUpdateRequired, Changelog? changelog)
    {
        Status = status;
        UpdateVersion = updateVersion;
        IsUpdateRequired = isUpdateRequired;
        Changelog = changelog;
    }

    public UpdateStatus Status { get; }
    public Version? UpdateVersion { get; }
    public bool IsUpdateRequired { get; }
    public Changelog? Changelog { get; }
}
