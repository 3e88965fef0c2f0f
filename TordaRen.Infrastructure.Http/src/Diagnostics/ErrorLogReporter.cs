using Microsoft.Extensions.Logging;
using TordaRen.Core.Interfaces.Diagnostics;

namespace TordaRen.Infrastructure.Http;

/// <summary>
/// Structured connection error log: each entry is written to the application log with the device,
/// the connection session, the current phase and the user name of the credentials in use.
/// Report marks entries that describe a failure.
/// </summary>
public sealed class ErrorLogReporter(ErrorLogMetadata metadata, IVpnPhaseContext phaseContext, ILogger<ErrorLogReporter> logger)
    : IErrorLogReporter
{
    private Guid? _sessionId;
    private string? _userName;

    public void BeginSession() => _sessionId = Guid.NewGuid();

    public void EndSession() => _sessionId = null;

    /// <summary>
    /// Only the user name is kept; the password never reaches the log.
    /// </summary>
    public void SetCredentials(string username, string password) => _userName = username;

    public void Log(string eventName, Dictionary<string, object> fields) => Write(LogLevel.Information, eventName, fields);

    public void Report(string eventName, Dictionary<string, object> fields) => Write(LogLevel.Error, eventName, fields);

    private void Write(LogLevel level, string eventName, Dictionary<string, object> fields)
    {
        var values = string.Join(", ", fields.Select(f => $"{f.Key}={f.Value}"));
        logger.Log(level, "[{Event}] device={DeviceId} session={SessionId} phase={Phase} user={User}: {Fields}",
            eventName, metadata.DeviceId, _sessionId, phaseContext.CurrentPhase, _userName, values);
    }
}
