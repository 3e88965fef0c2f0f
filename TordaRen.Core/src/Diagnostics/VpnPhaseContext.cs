/*
 * Tracks a named phase per async flow. BeginPhase stores the phase in an AsyncLocal and returns a
 * scope that restores the prior value when disposed, so nested phases unwind in order.
 */
using TordaRen.Core.Interfaces.Diagnostics;

namespace TordaRen.Core.Diagnostics;

public sealed class VpnPhaseContext : IVpnPhaseContext
{
    private readonly AsyncLocal<string> _current = new();

    public string CurrentPhase => _current.Value;

    public IDisposable BeginPhase(string phase)
    {
        var previous = _current.Value;
        _current.Value = phase;
        return new PhaseScope(_current, previous);
    }

    private sealed class PhaseScope : IDisposable
    {
        private AsyncLocal<string> _local;
        private string _previous;

        public PhaseScope(AsyncLocal<string> local, string previous)
        {
            _local = local;
            _previous = previous;
        }

        public void Dispose()
        {
            // This restores rather than clears. Disposing inner scopes first returns to the outer
            // phase, while out-of-order disposal leaves a stale phase.
            _local.Value = _previous;
        }
    }
}
