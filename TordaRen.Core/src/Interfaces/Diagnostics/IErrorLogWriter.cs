/*
 * Logs or reports a named event along with a dictionary of fields.
 */
namespace TordaRen.Core.Interfaces.Diagnostics;

public interface IErrorLogWriter
{
    void Log(string eventName, Dictionary<string, object> fields);
    void Report(string eventName, Dictionary<string, object> fields);
}
