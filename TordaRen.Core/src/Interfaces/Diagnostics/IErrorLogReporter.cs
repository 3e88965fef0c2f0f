/*
 * Extends IErrorLogWriter with session begin and end calls and a credential setter.
 */
namespace TordaRen.Core.Interfaces.Diagnostics;

public interface IErrorLogReporter : IErrorLogWriter
{
    void BeginSession();
    void EndSession();
    void SetCredentials(string username, string password);
}
