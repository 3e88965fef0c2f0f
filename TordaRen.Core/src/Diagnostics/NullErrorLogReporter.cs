/*
 * A do-nothing IErrorLogWriter exposed as one shared instance; both methods ignore the event name
 * and fields.
 */
using TordaRen.Core.Interfaces.Diagnostics;

namespace TordaRen.Core.Diagnostics;

public sealed class NullErrorLogReporter : IErrorLogWriter
{
    public static readonly NullErrorLogReporter Instance = new();

    private NullErrorLogReporter() { }

    public void Log(
        string eventName,
        Dictionary<string, object> fields) { }

    public void Report(
        string eventName,
        Dictionary<string, object> fields) { }
}
