using TordaRen.Contract.Enums;
using TordaRen.Contract.Extensions;

namespace TordaRen.Contract.Messages;

/// <summary>
/// Сообщение об изменении состояния службы TordaRen.
/// </summary>
public class ServiceRunningStatusMessage
{
    public ServiceRunningStatusMessage(ServiceStatus status)
    {
        Status = status;
    }

    public ServiceStatus Status { get; }
    /// <summary>
    /// Derived from Status on every read, so it can never disagree with it.
    /// </summary>
    public bool IsServiceReady => Status.IsServiceReady;
}
