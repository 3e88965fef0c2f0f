using Microsoft.Win32;

namespace TordaRen.Common.PowerEvents;

/// <summary>
/// Raises <see cref="ResumedSuspend"/> when Windows resumes from sleep or hibernation. Power events are a
/// Windows notion; elsewhere the event never fires.
/// </summary>
public sealed class SystemPowerMonitor : ISystemPowerMonitor, IDisposable
{
    public SystemPowerMonitor()
    {
        if (OperatingSystem.IsWindows())
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
    }

    public event EventHandler? ResumedSuspend;

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume)
            ResumedSuspend?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        if (OperatingSystem.IsWindows())
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
    }
}
