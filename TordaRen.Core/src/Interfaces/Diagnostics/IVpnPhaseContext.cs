/*
 * Exposes the current phase name, and BeginPhase returns a disposable scope for a phase.
 */
namespace TordaRen.Core.Interfaces.Diagnostics;

public interface IVpnPhaseContext
{
    string CurrentPhase { get; }

    IDisposable BeginPhase(string phase);
}
