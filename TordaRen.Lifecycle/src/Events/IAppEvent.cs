namespace TordaRen.Lifecycle.Events;

/// <summary>
/// Base interface for all lifecycle events with assigned weight.
/// </summary>
public interface IAppEvent
{
    /// <summary>
    /// Priority assigned to this event. Higher numbers execute first.
    /// </summary>
    int Weight => 0;
}
