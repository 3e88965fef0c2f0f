namespace TordaRen.Service.Core.Driver.Monitoring;

public interface ICalloutDriverMonitor
{
    /// <summary>
    /// ReadinessChanged carries the new readiness value.
    /// </summary>
    bool IsReady { get; }
    event Action<bool> ReadinessChanged;
}
