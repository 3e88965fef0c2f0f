/*
 * Two crash severity levels, Error and Critical, as ICrashReporter.Report takes.
 */
namespace TordaRen.Core.Diagnostics;

public enum CrashSeverity
{
    Error,
    Critical
}
