/*
 * A contract exposing a single ResumedSuspend event with plain EventHandler arguments.
 */
namespace TordaRen.Common.PowerEvents;

public interface ISystemPowerMonitor
{
    event EventHandler ResumedSuspend;
}
