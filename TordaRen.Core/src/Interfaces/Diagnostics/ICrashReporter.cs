/*
 * Reports an exception together with a CrashSeverity and a context message.
 */
using TordaRen.Core.Diagnostics;

namespace TordaRen.Core.Interfaces.Diagnostics;

public interface ICrashReporter
{
    void Report(Exception exception, CrashSeverity severity, string contextMessage);
}
