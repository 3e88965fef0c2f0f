/*
 * Concrete crash reporter that adds no behaviour to SentryServiceBase. Its constructor forwards
 * the dependencies and supplies a logger typed by this class.
 */
using TordaRen.Core.Interfaces.Diagnostics;
using Microsoft.Extensions.Logging;
using Sentry;

namespace TordaRen.Core.Diagnostics;

public sealed class ServiceSentryService : SentryServiceBase
{
    public ServiceSentryService(
        IHub hub,
        Func<bool> isCrashReportingAllowed,
        ILogger<ServiceSentryService> logger,
        IErrorLogWriter errorLogWriter)
        : base(hub, isCrashReportingAllowed, logger, errorLogWriter)
    {
    }
}
